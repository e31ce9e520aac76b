/*
 * Stand-in for the native tunnel engine (wgbooster), built as libwgbooster.so off Windows.
 * It keeps each handle's state and answers the calls the library makes, but moves no packets:
 * it logs what it received through the log callback and sends the Connected and Disconnected events.
 */
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

enum { LOG_ERROR, LOG_WARNING, LOG_INFO, LOG_DEBUG };
enum { EV_HANDSHAKE_SENT, EV_HANDSHAKE_RESPONSE, EV_TUNNEL_ERROR, EV_NETWORK_CHANGE, EV_CONNECTED, EV_DISCONNECTED,
	EV_SOCKS5_CONNECTED, EV_SOCKS5_DISCONNECTED, EV_SOCKS5_ERROR, EV_TUNNEL_CREATED };

typedef struct { int type; unsigned status; } event_t;
typedef struct { unsigned long long tx_bytes, rx_bytes; float estimated_loss; int estimated_rtt; } stats_t;
typedef struct { const char *jc, *jmin, *jmax, *jd, *id, *ip, *ib, *s1, *s2, *s3, *s4, *h1, *h2, *h3, *h4; } amnesia_t;
typedef struct
{
	const char *private_key, *address, *dns, *mtu, *listen_port, *script_timeout, *pre_up, *post_up, *pre_down, *post_down;
	amnesia_t amnesia;
} iface_t;
typedef struct { const char *public_key, *preshared_key, *allowed_ips, *endpoint; unsigned persistent_keep_alive; } peer_t;
typedef struct { const char *proxy, *username, *password, *all_traffic; } socks5_t;
typedef struct { int size; const char *allowed_apps, *ignored_ips, *disallowed_apps; socks5_t socks5; } extra_t;

typedef void (*printer_t)(const char *line);
typedef void (*event_cb_t)(event_t event);

typedef struct handle
{
	printer_t printer;
	event_cb_t on_event;
	int level, mode, created, started;
	char name[256];
	struct handle *next;
} handle_t;

static const char *level_names[] = { "error", "warning", "info", "debug" };
static handle_t *handles;
static int verbosity;
/* One lock for the whole process, as a driver's would be. */
static int network_lock;

static const char *str(const char *value) { return value ? value : ""; }
static int missing(const char *value) { return !value || !*value; }

static void say(handle_t *h, int level, const char *format, ...)
{
	char line[4096];
	int n = 0;
	va_list args;
	if (!h->printer || level > h->level)
		return;
	if (verbosity)
		n = snprintf(line, sizeof line, "[%s] ", level_names[level]);
	va_start(args, format);
	vsnprintf(line + n, sizeof line - n, format, args);
	va_end(args);
	h->printer(line);
}

static int refuse(handle_t *h, const char *reason)
{
	say(h, LOG_ERROR, "refused: %s", reason);
	errno = EINVAL;
	return 0;
}

static void send_event(handle_t *h, int type)
{
	event_t event = { type, 0 };
	if (h->on_event)
		h->on_event(event);
}

EXPORT void *wgb_get_handle_ex(printer_t printer, int level, event_cb_t on_event, int use_sentry, int use_analytics, int mode)
{
	handle_t *h;
	if (level < LOG_ERROR || level > LOG_DEBUG)
		return NULL;
	h = calloc(1, sizeof *h);
	h->printer = printer;
	h->on_event = on_event;
	h->level = level;
	h->mode = mode;
	h->next = handles;
	handles = h;
	say(h, LOG_INFO, "open: mode=%s sentry=%s analytics=%s", mode ? "adapter" : "transparent",
		use_sentry ? "on" : "off", use_analytics ? "on" : "off");
	return h;
}

EXPORT void wgb_release_handle(handle_t *h)
{
	handle_t **link = &handles;
	while (*link && *link != h)
		link = &(*link)->next;
	if (*link)
		*link = h->next;
	free(h);
}

EXPORT void wgb_set_log_level(handle_t *h, int level)
{
	h->level = level;
	say(h, LOG_INFO, "log level=%s", level_names[level]);
}

EXPORT void wgb_set_log_verbosity(int value)
{
	verbosity = value;
}

EXPORT int wgb_set_global_option(const char *name, const char *value)
{
	for (handle_t *h = handles; h; h = h->next)
		say(h, LOG_INFO, "option %s=%s", str(name), str(value));
	return 1;
}

EXPORT int wgb_create_tunnel_ex(handle_t *h, const char *name, const iface_t *i, const peer_t *p, const extra_t *x)
{
	if (missing(i->private_key))
		return refuse(h, "no private key");
	if (missing(i->address))
		return refuse(h, "no address");
	if (missing(p->public_key))
		return refuse(h, "no peer public key");
	if (missing(p->endpoint))
		return refuse(h, "no endpoint");
	if (missing(p->allowed_ips))
		return refuse(h, "no allowed IPs");
	snprintf(h->name, sizeof h->name, "%s", str(name));
	h->created = 1;
	h->started = 0;
	say(h, LOG_INFO, "create %s: mode=%s endpoint=%s allowed_ips=%s ignored_ips=%s allowed_apps=%s disallowed_apps=%s"
		" jc=%s jmin=%s jmax=%s jd=%s id=%s ip=%s ib=%s socks5=%s",
		h->name, h->mode ? "adapter" : "transparent", p->endpoint, p->allowed_ips, str(x->ignored_ips),
		str(x->allowed_apps), str(x->disallowed_apps), str(i->amnesia.jc), str(i->amnesia.jmin), str(i->amnesia.jmax),
		str(i->amnesia.jd), str(i->amnesia.id), str(i->amnesia.ip), str(i->amnesia.ib), str(x->socks5.proxy));
	send_event(h, EV_TUNNEL_CREATED);
	return 1;
}

EXPORT int wgb_start_tunnel(handle_t *h)
{
	if (!h->created)
		return refuse(h, "no tunnel to start");
	h->started = 1;
	say(h, LOG_INFO, "start %s", h->name);
	send_event(h, EV_CONNECTED);
	return 1;
}

EXPORT int wgb_stop_tunnel(handle_t *h)
{
	if (!h->created)
		return refuse(h, "no tunnel to stop");
	say(h, LOG_INFO, "stop %s", h->name);
	if (h->started)
	{
		h->started = 0;
		send_event(h, EV_DISCONNECTED);
	}
	return 1;
}

EXPORT int wgb_drop_tunnel(handle_t *h, int keep_network_lock)
{
	h->created = h->started = 0;
	if (!keep_network_lock)
		network_lock = 0;
	say(h, LOG_INFO, "drop: keep network lock=%s", keep_network_lock ? "yes" : "no");
	return 1;
}

EXPORT int wgb_tunnel_active(handle_t *h)
{
	return h->started;
}

EXPORT stats_t wgb_tunnel_state(handle_t *h)
{
	/* No traffic flows through the stand-in. */
	stats_t stats = { 0, 0, 0.0f, -1 };
	return stats;
}

EXPORT int wgb_tunnel_drop_tcp_sockets(handle_t *h)
{
	if (!h->started)
		return refuse(h, "no tunnel to drop sockets of");
	say(h, LOG_INFO, "drop tcp sockets of %s", h->name);
	return 1;
}

EXPORT int wgb_get_network_lock_mode(handle_t *h)
{
	return network_lock;
}

EXPORT int wgb_set_network_lock_mode(handle_t *h, int mode)
{
	network_lock = mode;
	say(h, LOG_INFO, "network lock=%s", mode ? "on" : "off");
	return 1;
}

EXPORT void wgb_reset_network_lock(void)
{
	network_lock = 0;
}
