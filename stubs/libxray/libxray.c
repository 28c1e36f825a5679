/* Stand-in for the native Xray core library (libXray.dll) that LibXrayWrapper loads; it is not the
 * engine and relays no traffic. Requests are Base64 of UTF-8 JSON (QueryStats: of "host:port");
 * replies are malloc'd Base64 of {"success","data","error"}, freed by CGoFreeString.
 * An instance binds a TCP listener per inbound port and for metrics.listen; a background thread
 * accepts, reads and closes connections. rx counts the bytes read; tx stays 0 (nothing is sent).
 * PingProxy and QueryStats time a TCP connect to the routed outbound's server (the url is unused),
 * rounded up to whole milliseconds (PingProxy answers -1 on failure; QueryStats waits 3 s each). */
#include <cjson/cJSON.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define MAXFDS 256
#define VERSION "26.1.18" /* the bundled core version named by XrayUpdateService */

typedef struct inst {
    char *id, *metrics; cJSON *cfg;
    int fds[MAXFDS], nlisten, wake[2];
    long rx, tx;
    pthread_t thread;
    struct inst *next;
} inst;

static inst *instances;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static char *b64enc(const char *s) {
    size_t n = strlen(s), o = 0;
    char *r = malloc(4 * ((n + 2) / 3) + 1);
    for (size_t i = 0; i < n; i += 3) {
        const unsigned char *u = (const unsigned char *)s + i;
        unsigned v = u[0] << 16 | (i + 1 < n ? u[1] << 8 : 0) | (i + 2 < n ? u[2] : 0);
        r[o++] = B64[v >> 18]; r[o++] = B64[v >> 12 & 63];
        r[o++] = i + 1 < n ? B64[v >> 6 & 63] : '='; r[o++] = i + 2 < n ? B64[v & 63] : '=';
    }
    r[o] = 0;
    return r;
}

static char *b64dec(const char *s) {
    char *r = malloc(s ? strlen(s) + 1 : 1), *p;
    unsigned v = 0; int bits = 0; size_t o = 0;
    for (; s && *s && *s != '='; s++) {
        if (!(p = strchr(B64, *s))) { free(r); return NULL; }
        v = v << 6 | (unsigned)(p - B64);
        if ((bits += 6) >= 8) r[o++] = (char)(v >> (bits -= 8));
    }
    r[o] = 0;
    return r;
}

static char *reply(int ok, cJSON *data, const char *err) {
    cJSON *o = cJSON_CreateObject();
    cJSON_AddBoolToObject(o, "success", ok);
    cJSON_AddItemToObject(o, "data", data ? data : cJSON_CreateNull());
    cJSON_AddItemToObject(o, "error", err ? cJSON_CreateString(err) : cJSON_CreateNull());
    char *s = cJSON_PrintUnformatted(o), *r = b64enc(s);
    cJSON_free(s); cJSON_Delete(o);
    return r;
}

static cJSON *request(const char *b64) {
    char *s = b64dec(b64);
    cJSON *j = s ? cJSON_Parse(s) : NULL;
    free(s);
    return j;
}

static const char *str(const cJSON *o, const char *k) {
    const char *s = cJSON_GetStringValue(cJSON_GetObjectItem(o, k));
    return s ? s : "";
}

static int port_of(const cJSON *o) {
    cJSON *p = cJSON_GetObjectItem(o, "port");
    return cJSON_IsNumber(p) ? p->valueint : cJSON_IsString(p) ? atoi(p->valuestring) : 0;
}

static inst *find(const char *id) {
    for (inst *i = instances; i; i = i->next)
        if (!strcmp(i->id, id)) return i;
    return NULL;
}

/* Binds host:port; returns the fd, or -1 with err holding the OS error. */
static int listen_on(const char *host, int port, char *err, size_t n) {
    struct addrinfo hints = {.ai_family = AF_UNSPEC, .ai_socktype = SOCK_STREAM, .ai_flags = AI_PASSIVE}, *ai;
    char ps[16]; snprintf(ps, sizeof ps, "%d", port);
    int rc = getaddrinfo(*host ? host : "127.0.0.1", ps, &hints, &ai), fd = -1, one = 1;
    if (rc) { snprintf(err, n, "listen %s:%d: %s", host, port, gai_strerror(rc)); return -1; }
    if ((fd = socket(ai->ai_family, SOCK_STREAM, 0)) < 0 ||
        setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one) ||
        bind(fd, ai->ai_addr, ai->ai_addrlen) || listen(fd, 64)) {
        snprintf(err, n, "listen %s:%d: %s", *host ? host : "127.0.0.1", port, strerror(errno));
        if (fd >= 0) close(fd);
        fd = -1;
    }
    freeaddrinfo(ai);
    return fd;
}

/* Polls the wake pipe, the listeners and the accepted clients: accept, read (counted), close. */
static void *serve(void *arg) {
    inst *in = arg;
    struct pollfd p[MAXFDS + 1];
    int n = in->nlisten + 1;
    p[0] = (struct pollfd){in->wake[0], POLLIN, 0};
    for (int i = 0; i < in->nlisten; i++) p[i + 1] = (struct pollfd){in->fds[i], POLLIN, 0};
    for (;;) {
        if (poll(p, n, -1) < 0 && errno != EINTR) break;
        if (p[0].revents) break;
        for (int i = n - 1; i > 0; i--) {
            if (!p[i].revents) continue;
            if (i <= in->nlisten) {
                int c = accept(p[i].fd, NULL, NULL);
                if (c >= 0 && n <= MAXFDS) p[n++] = (struct pollfd){c, POLLIN, 0};
                else if (c >= 0) close(c);
                continue;
            }
            char buf[4096];
            ssize_t r = read(p[i].fd, buf, sizeof buf);
            if (r > 0) { __atomic_add_fetch(&in->rx, r, __ATOMIC_RELAXED); continue; }
            close(p[i].fd);
            p[i] = p[--n];
        }
    }
    for (int i = in->nlisten + 1; i < n; i++) close(p[i].fd);
    return NULL;
}

static void free_inst(inst *in) {
    for (int i = 0; i < in->nlisten; i++) close(in->fds[i]);
    close(in->wake[0]); close(in->wake[1]);
    cJSON_Delete(in->cfg); free(in->id); free(in->metrics); free(in);
}

static char *run(const char *id, const char *text) {
    char err[512] = "";
    cJSON *cfg = cJSON_Parse(text ? text : "");
    if (!cJSON_IsObject(cfg) || !cJSON_IsArray(cJSON_GetObjectItem(cfg, "outbounds"))) {
        cJSON_Delete(cfg);
        return reply(0, NULL, "invalid config: not a JSON object with an \"outbounds\" array");
    }
    inst *in = calloc(1, sizeof *in);
    in->id = strdup(id); in->cfg = cfg; in->wake[0] = in->wake[1] = -1;
    in->metrics = strdup(str(cJSON_GetObjectItem(cfg, "metrics"), "listen"));
    pthread_mutex_lock(&mu);
    if (find(id)) snprintf(err, sizeof err, "instance %s is already running", id);
    cJSON *ib;
    cJSON_ArrayForEach(ib, cJSON_GetObjectItem(cfg, "inbounds")) {
        if (*err || port_of(ib) <= 0) continue;
        if (in->nlisten == MAXFDS / 2) { snprintf(err, sizeof err, "too many listeners"); break; }
        int fd = listen_on(str(ib, "listen"), port_of(ib), err, sizeof err);
        if (fd >= 0) in->fds[in->nlisten++] = fd;
    }
    char *colon = strrchr(in->metrics, ':');
    if (!*err && colon) {
        char host[256]; snprintf(host, sizeof host, "%.*s", (int)(colon - in->metrics), in->metrics);
        int fd = listen_on(host, atoi(colon + 1), err, sizeof err);
        if (fd >= 0) in->fds[in->nlisten++] = fd;
    }
    int e = *err ? 0 : pipe(in->wake) ? errno : pthread_create(&in->thread, NULL, serve, in);
    if (e) snprintf(err, sizeof err, "start: %s", strerror(e));
    if (*err) free_inst(in);
    else { in->next = instances; instances = in; }
    pthread_mutex_unlock(&mu);
    return reply(!*err, NULL, *err ? err : NULL);
}

char *CGoRunXrayFromJSON(const char *b64) {
    cJSON *r = request(b64);
    char *out = r ? run(str(r, "instanceID"), str(r, "config")) : reply(0, NULL, "invalid request");
    cJSON_Delete(r);
    return out;
}

char *CGoRunXray(const char *b64) {
    cJSON *r = request(b64);
    if (!r) return reply(0, NULL, "invalid request");
    char err[512], *text = NULL, *out;
    FILE *f = fopen(str(r, "mphCachePath"), "rb");
    long n = f && !fseek(f, 0, SEEK_END) ? ftell(f) : -1;
    if (n >= 0 && !fseek(f, 0, SEEK_SET) && (text = calloc(1, n + 1)) && fread(text, 1, n, f) == (size_t)n)
        out = run(str(r, "instanceID"), text);
    else {
        snprintf(err, sizeof err, "read config %s: %s", str(r, "mphCachePath"), strerror(errno));
        out = reply(0, NULL, err);
    }
    if (f) fclose(f);
    free(text); cJSON_Delete(r);
    return out;
}

char *CGoStopXray(const char *b64) {
    cJSON *r = request(b64);
    pthread_mutex_lock(&mu);
    inst **pp = &instances;
    while (r && *pp && strcmp((*pp)->id, str(r, "instanceID"))) pp = &(*pp)->next;
    inst *in = r ? *pp : NULL;
    if (in) *pp = in->next;
    pthread_mutex_unlock(&mu);
    cJSON_Delete(r);
    if (!in) return reply(0, NULL, "instance is not running");
    if (write(in->wake[1], "x", 1) == 1) pthread_join(in->thread, NULL);
    for (int i = 0; i < in->nlisten; i++) shutdown(in->fds[i], SHUT_RDWR);
    free_inst(in);
    return reply(1, NULL, NULL);
}

char *CGoXrayVersion(void) { return reply(1, cJSON_CreateString(VERSION), NULL); }

char *CGoGetXrayState(const char *b64) {
    cJSON *r = request(b64);
    pthread_mutex_lock(&mu);
    int running = r && find(str(r, "instanceID"));
    pthread_mutex_unlock(&mu);
    cJSON_Delete(r);
    return strdup(running ? "true" : "false");
}

char *CGoGetXrayStats(const char *b64) {
    cJSON *r = request(b64), *d = NULL;
    pthread_mutex_lock(&mu);
    inst *in = r ? find(str(r, "instanceID")) : NULL;
    if (in) {
        d = cJSON_CreateObject();
        cJSON_AddNumberToObject(d, "rx", (double)__atomic_load_n(&in->rx, __ATOMIC_RELAXED));
        cJSON_AddNumberToObject(d, "tx", (double)in->tx);
    }
    pthread_mutex_unlock(&mu);
    cJSON_Delete(r);
    return reply(d != NULL, d, d ? NULL : "instance is not running");
}

/* The outbound tagged tag, or with balancer set, the first one its selector prefixes pick. */
static cJSON *outbound(cJSON *cfg, const char *tag, const char *balancer) {
    cJSON *ob, *b, *sel = NULL, *p;
    cJSON_ArrayForEach(b, cJSON_GetObjectItem(cJSON_GetObjectItem(cfg, "routing"), "balancers"))
        if (balancer && !strcmp(str(b, "tag"), balancer)) sel = cJSON_GetObjectItem(b, "selector");
    cJSON_ArrayForEach(ob, cJSON_GetObjectItem(cfg, "outbounds")) {
        if (!balancer && (!tag || !strcmp(str(ob, "tag"), tag))) return ob;
        cJSON_ArrayForEach(p, sel)
            if (cJSON_IsString(p) && !strncmp(str(ob, "tag"), p->valuestring, strlen(p->valuestring))) return ob;
    }
    return NULL;
}

/* Copies the outbound's server address:port (vnext[0] or servers[0]); 0 if it has none. */
static int server_of(const cJSON *ob, char *host, size_t n, int *port) {
    cJSON *s = cJSON_GetObjectItem(ob, "settings");
    cJSON *v = cJSON_GetArrayItem(cJSON_GetObjectItem(s, "vnext"), 0);
    if (!v) v = cJSON_GetArrayItem(cJSON_GetObjectItem(s, "servers"), 0);
    snprintf(host, n, "%s", str(v, "address"));
    *port = port_of(v);
    return *host && *port > 0;
}

/* Times a TCP connect in ms (at least 1); -1 with err set on failure or after timeout_ms. */
static long connect_ms(const char *host, int port, int timeout_ms, char *err, size_t n) {
    struct addrinfo hints = {.ai_family = AF_UNSPEC, .ai_socktype = SOCK_STREAM}, *ai;
    struct timespec t0, t1;
    char ps[16]; snprintf(ps, sizeof ps, "%d", port);
    clock_gettime(CLOCK_MONOTONIC, &t0);
    int rc = getaddrinfo(host, ps, &hints, &ai), fd, e = 0;
    socklen_t el = sizeof e;
    if (rc) { snprintf(err, n, "dial %s:%d: %s", host, port, gai_strerror(rc)); return -1; }
    fd = socket(ai->ai_family, SOCK_STREAM, 0);
    fcntl(fd, F_SETFL, O_NONBLOCK);
    if (connect(fd, ai->ai_addr, ai->ai_addrlen) && errno != EINPROGRESS) e = errno;
    else {
        struct pollfd p = {fd, POLLOUT, 0};
        rc = poll(&p, 1, timeout_ms);
        if (rc == 0) e = ETIMEDOUT;
        else getsockopt(fd, SOL_SOCKET, SO_ERROR, &e, &el);
    }
    clock_gettime(CLOCK_MONOTONIC, &t1);
    close(fd); freeaddrinfo(ai);
    if (e) { snprintf(err, n, "dial %s:%d: %s", host, port, strerror(e)); return -1; }
    long us = (t1.tv_sec - t0.tv_sec) * 1000000L + (t1.tv_nsec - t0.tv_nsec) / 1000;
    return us / 1000 + 1;
}

char *CGoPingProxy(const char *b64) {
    cJSON *r = request(b64), *rule, *ob = NULL, *t;
    char err[512] = "", host[256];
    int port = 0, found = 0, timeout = r ? cJSON_GetNumberValue(cJSON_GetObjectItem(r, "timeout")) : 0;
    const char *tag = str(r, "inboundTag");
    pthread_mutex_lock(&mu);
    for (inst *in = instances; in && !found; in = in->next) {
        cJSON_ArrayForEach(t, cJSON_GetObjectItem(in->cfg, "inbounds"))
            if (!strcmp(str(t, "tag"), tag)) found = 1;
        if (!found) continue;
        const char *to = NULL, *bal = NULL;
        cJSON_ArrayForEach(rule, cJSON_GetObjectItem(cJSON_GetObjectItem(in->cfg, "routing"), "rules")) {
            cJSON_ArrayForEach(t, cJSON_GetObjectItem(rule, "inboundTag"))
                if (cJSON_IsString(t) && !strcmp(t->valuestring, tag)) break;
            if (!t) continue;
            bal = cJSON_GetStringValue(cJSON_GetObjectItem(rule, "balancerTag"));
            to = bal ? NULL : str(rule, "outboundTag");
            break;
        }
        if (!(ob = outbound(in->cfg, to, bal)))
            snprintf(err, sizeof err, "inbound %s: no outbound to route to", tag);
        else if (!server_of(ob, host, sizeof host, &port))
            snprintf(err, sizeof err, "outbound %s has no server", str(ob, "tag"));
    }
    pthread_mutex_unlock(&mu);
    if (!found) snprintf(err, sizeof err, "no running inbound tagged %s", tag);
    long ms = *err ? -1 : connect_ms(host, port, (timeout > 0 ? timeout : 3) * 1000, err, sizeof err);
    cJSON_Delete(r);
    /* data stays a number on failure: the wrapper reads it as a long either way */
    return reply(ms >= 0, cJSON_CreateNumber(ms), ms < 0 ? err : NULL);
}

char *CGoQueryStats(const char *b64) {
    char *ep = b64dec(b64), err[512], hosts[64][256];
    int ports[64], n = 0, found = 0;
    cJSON *obs = cJSON_CreateObject(), *b, *ob, *p;
    pthread_mutex_lock(&mu);
    for (inst *in = instances; ep && in && !found; in = in->next) {
        if (!(found = *ep && !strcmp(in->metrics, ep))) continue;
        /* Every outbound that some balancer's selector picks, once, in config order. */
        cJSON_ArrayForEach(ob, cJSON_GetObjectItem(in->cfg, "outbounds")) {
            int picked = 0;
            cJSON_ArrayForEach(b, cJSON_GetObjectItem(cJSON_GetObjectItem(in->cfg, "routing"), "balancers"))
                cJSON_ArrayForEach(p, cJSON_GetObjectItem(b, "selector"))
                    picked |= cJSON_IsString(p) && !strncmp(str(ob, "tag"), p->valuestring, strlen(p->valuestring));
            if (!picked || n == 64 || cJSON_GetObjectItem(obs, str(ob, "tag"))) continue;
            cJSON_AddItemToObject(obs, str(ob, "tag"), cJSON_CreateObject());
            if (!server_of(ob, hosts[n], sizeof hosts[n], &ports[n])) ports[n] = 0;
            n++;
        }
    }
    pthread_mutex_unlock(&mu);
    free(ep);
    if (!found) { cJSON_Delete(obs); return reply(0, NULL, "no running instance with that metrics listen"); }
    int i = 0;
    cJSON_ArrayForEach(ob, obs) {
        long ms = ports[i] ? connect_ms(hosts[i], ports[i], 3000, err, sizeof err) : -1;
        i++;
        cJSON_AddBoolToObject(ob, "alive", ms >= 0);
        cJSON_AddNumberToObject(ob, "delay", ms >= 0 ? ms : 0);
    }
    cJSON *root = cJSON_CreateObject();
    cJSON_AddItemToObject(root, "observatory", obs);
    char *s = cJSON_PrintUnformatted(root), *out = reply(1, cJSON_CreateString(s), NULL);
    cJSON_free(s); cJSON_Delete(root);
    return out;
}

void CGoFreeString(char *s) { free(s); }
