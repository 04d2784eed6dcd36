/*
 * Stand-in for the native sign-in library ObrotroAuthManagerApi.dll that Obrotro wraps
 * (ObrotroAuthManagerSDK.cs). It holds only the exports the wrapper calls. There is no sign-in
 * service behind it: every request may go ahead without credentials. A call that is allowed to log
 * on (AllowLogon) marks its connection logged on, and when it is also Interactive reports its logon
 * window shown and hidden through the connection's status callback; the log-off calls clear the
 * mark. HTTP requests are really sent, through libcurl. It reports no server certificates.
 * Strings are UTF-16 (char16_t); what it returns is freed by the caller through the Free* exports,
 * except the result descriptions, server and VPN information, which it keeps itself.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <curl/curl.h>
#include "../Win32/utf16.h"

enum { OK = 0, AUTH_NONE = 0, AUTH_CONTINUE = 1, AUTH_ACCESS_SUCCEEDED = 13,
       BAD_PARAMETER = 0xFFFB, INVALID_HANDLE = 0xFFFA, OUT_OF_MEMORY = 0xFFF9, NOT_INITIALISED = 0xFFFD,
       HTTP_REQUEST_FAILED = 0xFE7F, HTTP_NOT_TRUSTED = 0xFE7E, HTTP_TIMEOUT = 0xFE7D,
       HTTP_CANNOT_CONNECT = 0xFE7C, HTTP_NAME_NOT_RESOLVED = 0xFE7B };
enum { ALLOW_INTERACTIVE = 1, ALLOW_LOGON = 2, WINDOW_SHOWN = 1, WINDOW_HIDDEN = 2, SERVER_STOREFRONT = 1,
       SERVER_GATEWAY = 2, TRUST_INVALID_CERTIFICATE = 2 };
enum kind { CONNECTION = 1, CONTEXT, VPN, HTTP };

typedef void (*status_cb)(uint32_t handle, void *context, uint32_t status, int32_t window);
typedef struct { char16_t *friendly_name, *logon_point_url; uint32_t edition, auth_type, rewrite_rule; } gateway_info;
typedef struct { uint32_t server_type; gateway_info *gateway; } server_info;
typedef struct { uint32_t auth_result; char16_t *authorization, *session_logon_point_url; } vpn_info;

/* One object for each handle; each kind uses the fields named for it. */
struct obj {
    enum kind kind;
    uint32_t handle, connection, flags;
    char16_t *url;                     /* context and HTTP request: the URL; VPN: the logon point */
    status_cb cb;                      /* connection */
    void *cb_context, *window;
    int logged_on;
    uint32_t epoch;
    gateway_info gateway;              /* the gateway last discovered */
    server_info server;
    vpn_info vpn;                      /* VPN context */
    char *method, *user_agent, *body;  /* HTTP request */
    size_t body_len;
    uint32_t timeout, trust_flags;
    struct curl_slist *headers;
    uint32_t status;                   /* HTTP response */
    char16_t *reason, **response_headers;
    char *response_body;
    size_t response_header_count, response_len, read_pos;
};

#define MAX_HANDLES 4096
static struct obj *objects[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialised;

static const struct { uint32_t code; const char16_t *text; } descriptions[] = {
#include "descriptions.h"
};

static char16_t *u16dup(const char16_t *s)
{
    size_t n = utf16_len(s);
    char16_t *d = malloc((n + 1) * sizeof *d);
    if (n) memcpy(d, s, n * sizeof *d);
    d[n] = 0;
    return d;
}

/* Response header bytes are taken as Latin-1, as HTTP/1.1 leaves them. */
static char16_t *widen(const char *s, size_t n)
{
    char16_t *d = malloc((n + 1) * sizeof *d);
    for (size_t i = 0; i < n; i++) d[i] = (unsigned char)s[i];
    d[n] = 0;
    return d;
}

/* UTF-16 to UTF-8, for what goes to libcurl. */
static char *narrow(const char16_t *s)
{
    size_t n = utf16_to_utf8(s, -1, NULL, 0) + 1;
    char *d = malloc(n);
    utf16_to_utf8(s, -1, d, n);
    return d;
}

static struct obj *get(uint32_t handle, enum kind kind)
{
    struct obj *o = handle && handle <= MAX_HANDLES ? objects[handle - 1] : NULL;
    return o && o->kind == kind ? o : NULL;
}

static uint32_t create(enum kind kind, uint32_t connection, struct obj **out, uint32_t *handle)
{
    if (!handle) return BAD_PARAMETER;
    static uint32_t next;              /* handles go round, so a stale one is not soon given again */
    pthread_mutex_lock(&lock);
    uint32_t n = 0, i = next;
    while (n < MAX_HANDLES && objects[i = (next + n) % MAX_HANDLES]) n++;
    if (n < MAX_HANDLES) {
        next = i + 1;
        objects[i] = calloc(1, sizeof **out);
        objects[i]->kind = kind;
        objects[i]->handle = i + 1;
        objects[i]->connection = connection;
        *out = objects[i];
    }
    pthread_mutex_unlock(&lock);
    *handle = n < MAX_HANDLES ? i + 1 : 0;
    return n < MAX_HANDLES ? OK : OUT_OF_MEMORY;
}

static void free_headers(char16_t **headers)
{
    for (size_t i = 0; headers && headers[i]; i++) free(headers[i]);
    free(headers);
}

static void free_gateway(gateway_info *g)
{
    free(g->friendly_name);
    free(g->logon_point_url);
    memset(g, 0, sizeof *g);
}

static void destroy(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    struct obj *o = handle && handle <= MAX_HANDLES ? objects[handle - 1] : NULL;
    if (o) objects[handle - 1] = NULL;
    pthread_mutex_unlock(&lock);
    if (!o) return;
    free(o->url);
    free_gateway(&o->gateway);
    free(o->vpn.authorization);
    free(o->vpn.session_logon_point_url);
    free(o->method);
    free(o->user_agent);
    free(o->body);
    free(o->response_body);
    curl_slist_free_all(o->headers);
    free(o->reason);
    free_headers(o->response_headers);
    free(o);
}

/* Logs the connection on when the flags allow it, showing the logon window if interactive. */
static void logon(uint32_t connection, uint32_t flags)
{
    struct obj *c = get(connection, CONNECTION);
    if (!c || c->logged_on || !(flags & ALLOW_LOGON)) return;
    if (flags & ALLOW_INTERACTIVE) c->cb(c->handle, c->cb_context, WINDOW_SHOWN, (int32_t)(intptr_t)c->window);
    c->logged_on = 1;
    c->epoch++;
    if (flags & ALLOW_INTERACTIVE) c->cb(c->handle, c->cb_context, WINDOW_HIDDEN, (int32_t)(intptr_t)c->window);
}

static uint32_t logoff(uint32_t connection)
{
    struct obj *c = get(connection, CONNECTION);
    if (!c) return INVALID_HANDLE;
    if (c->logged_on) c->epoch++;
    c->logged_on = 0;
    return OK;
}

/* ---- SDK and connections ---- */

uint32_t ObrotroAuthManager_Initialize(void) { curl_global_init(CURL_GLOBAL_DEFAULT); initialised++; return OK; }
uint32_t ObrotroAuthManager_Uninitialize(void) { return initialised ? (initialised--, OK) : NOT_INITIALISED; }
uint32_t ObrotroAuthManager_GetApiLevel(uint32_t *level) { if (!level) return BAD_PARAMETER; *level = 1; return OK; }

uint32_t ObrotroAuthManager_CreateConnection(const char16_t *name, status_cb cb, void *context, uint32_t *handle)
{
    struct obj *c;
    if (!initialised) return NOT_INITIALISED;
    if (!cb) return BAD_PARAMETER;
    uint32_t r = create(CONNECTION, 0, &c, handle);
    if (r == OK) { c->cb = cb; c->cb_context = context; }
    return r;
}

/* Destroys the connection with every context and request made from it. */
uint32_t ObrotroAuthManager_DestroyConnection(uint32_t connection)
{
    if (!get(connection, CONNECTION)) return INVALID_HANDLE;
    for (uint32_t h = 1; h <= MAX_HANDLES; h++) {
        struct obj *o = objects[h - 1];
        if (o && o->connection == connection) destroy(h);
    }
    destroy(connection);
    return OK;
}

uint32_t ObrotroAuthManager_ClearAllCredentials(uint32_t connection) { return logoff(connection); }
uint32_t ObrotroAuthManager_LogOff(uint32_t connection) { return logoff(connection); }

uint32_t ObrotroAuthManager_LogOffAuthService(uint32_t connection, const char16_t *url)
{
    return url ? logoff(connection) : BAD_PARAMETER;
}

uint32_t ObrotroAuthManager_LogOffGateway(uint32_t connection, const gateway_info *gateway)
{
    return gateway && gateway->logon_point_url ? logoff(connection) : BAD_PARAMETER;
}

/* Every call runs to its end before it returns, so there is nothing to cancel. */
uint32_t ObrotroAuthManager_CancelAllCalls(uint32_t connection)
{
    return get(connection, CONNECTION) ? OK : INVALID_HANDLE;
}

uint32_t ObrotroAuthManager_GetLogonStatus(uint32_t connection, const char16_t *url, uint32_t *status)
{
    struct obj *c = get(connection, CONNECTION);
    if (!c) return INVALID_HANDLE;
    if (!url || !status) return BAD_PARAMETER;
    *status = c->logged_on;
    return OK;
}

uint32_t ObrotroAuthManager_GetVersion(uint32_t connection, char16_t **version)
{
    if (!get(connection, CONNECTION)) return INVALID_HANDLE;
    if (!version) return BAD_PARAMETER;
    *version = u16dup(u"1.0 (stand-in)");
    return OK;
}

uint32_t ObrotroAuthManager_SetClientWindow(uint32_t connection, void *window)
{
    struct obj *c = get(connection, CONNECTION);
    if (!c) return INVALID_HANDLE;
    c->window = window;
    return OK;
}

/* Counts the changes of the connection's logon state. */
uint32_t ObrotroAuthManager_GetAuthEpoch(uint32_t connection, uint32_t *epoch)
{
    struct obj *c = get(connection, CONNECTION);
    if (!c) return INVALID_HANDLE;
    if (!epoch) return BAD_PARAMETER;
    *epoch = c->epoch;
    return OK;
}

uint32_t ObrotroAuthManager_FreeString(char16_t *s) { free(s); return OK; }

const char16_t *ObrotroAuthManager_GetAMResultDescription(uint32_t result)
{
    for (size_t i = 0; i < sizeof descriptions / sizeof descriptions[0]; i++)
        if (descriptions[i].code == result) return descriptions[i].text;
    return NULL;
}

/* ---- request contexts: the caller sends the request itself ---- */

uint32_t ObrotroAuthManager_CreateRequestContext(uint32_t connection, const char16_t *url, uint32_t flags, uint32_t *handle)
{
    struct obj *x;
    if (!get(connection, CONNECTION)) return INVALID_HANDLE;
    if (!url) return BAD_PARAMETER;
    uint32_t r = create(CONTEXT, connection, &x, handle);
    if (r == OK) { x->url = u16dup(url); x->flags = flags; }
    return r;
}

/* The request may go ahead as it is: no sign-in is needed. */
uint32_t ObrotroAuthManager_Prepare2(uint32_t context, uint32_t *result)
{
    struct obj *x = get(context, CONTEXT);
    if (!x) return INVALID_HANDLE;
    if (!result) return BAD_PARAMETER;
    logon(x->connection, x->flags);
    *result = AUTH_CONTINUE;
    return OK;
}

uint32_t ObrotroAuthManager_Prepare(uint32_t context, char16_t **challenges, uint32_t *result)
{
    return ObrotroAuthManager_Prepare2(context, result);
}

/* No sign-in, so no headers to add. */
uint32_t ObrotroAuthManager_GetHeaders(uint32_t context, char16_t ***headers)
{
    if (!get(context, CONTEXT)) return INVALID_HANDLE;
    if (!headers) return BAD_PARAMETER;
    *headers = NULL;
    return OK;
}

uint32_t ObrotroAuthManager_FreeHeaders(char16_t **headers) { free_headers(headers); return OK; }

uint32_t ObrotroAuthManager_GetTranslatedUrl(uint32_t context, char16_t **url)
{
    struct obj *x = get(context, CONTEXT);
    if (!x) return INVALID_HANDLE;
    if (!url) return BAD_PARAMETER;
    *url = u16dup(x->url);
    return OK;
}

uint32_t ObrotroAuthManager_FreeTranslatedUrl(char16_t *url) { free(url); return OK; }

uint32_t ObrotroAuthManager_ReportHttpResponse(uint32_t context, uint32_t status, char16_t **headers)
{
    return get(context, CONTEXT) ? OK : INVALID_HANDLE;
}

uint32_t ObrotroAuthManager_ReportHttpFailure(uint32_t context, uint32_t reason)
{
    return get(context, CONTEXT) ? (reason <= 3 ? OK : BAD_PARAMETER) : INVALID_HANDLE;
}

uint32_t ObrotroAuthManager_SetReferenceUrl(uint32_t context, const char16_t *url)
{
    return get(context, CONTEXT) ? OK : INVALID_HANDLE;
}

/* ---- browser hand-off, server type, gateways ---- */

/* With no sign-in service, the browser can go to the service URL itself. */
uint32_t ObrotroAuthManager_GenerateTrampolineUrl(uint32_t connection, const char16_t *service_url, uint32_t flags,
                                                  const char16_t *reference_url, char16_t **url, uint32_t *result)
{
    if (!get(connection, CONNECTION)) return INVALID_HANDLE;
    if (!service_url || !url || !result) return BAD_PARAMETER;
    logon(connection, flags);
    *url = u16dup(service_url);
    *result = AUTH_ACCESS_SUCCEEDED;
    return OK;
}

/* A URL is a gateway's when it is the logon point of the gateway last discovered; any other is a store. */
uint32_t ObrotroAuthManager_DetermineServerType(uint32_t connection, const char16_t *url, server_info **info)
{
    struct obj *c = get(connection, CONNECTION);
    if (!c) return INVALID_HANDLE;
    if (!url || !info) return BAD_PARAMETER;
    const char16_t *gw = c->gateway.logon_point_url;
    int is_gateway = gw && utf16_len(gw) == utf16_len(url) && !memcmp(gw, url, utf16_len(url) * sizeof *url);
    c->server.server_type = is_gateway ? SERVER_GATEWAY : SERVER_STOREFRONT;
    c->server.gateway = is_gateway ? &c->gateway : NULL;
    *info = &c->server;
    return OK;
}

/* Remembers the gateway; there is no gateway service to give further data. */
uint32_t ObrotroAuthManager_RetrieveGatewayDiscoveryData(uint32_t connection, const gateway_info *gateway, uint32_t flags,
                                                         char16_t **data, uint32_t *result)
{
    struct obj *c = get(connection, CONNECTION);
    if (!c) return INVALID_HANDLE;
    if (!gateway || !gateway->logon_point_url || !data || !result) return BAD_PARAMETER;
    free_gateway(&c->gateway);
    c->gateway = *gateway;
    c->gateway.friendly_name = u16dup(gateway->friendly_name);
    c->gateway.logon_point_url = u16dup(gateway->logon_point_url);
    logon(connection, flags);
    *data = u16dup(u"");
    *result = AUTH_NONE;
    return OK;
}

uint32_t ObrotroAuthManager_GetServerCertificate(uint32_t connection, const char16_t *url, void **certificate, uint32_t *trust_flags)
{
    if (!get(connection, CONNECTION)) return INVALID_HANDLE;
    if (!url || !certificate || !trust_flags) return BAD_PARAMETER;
    *certificate = NULL;
    *trust_flags = 0;
    return OK;
}

uint32_t ObrotroAuthManager_FreeCertificate(void *certificate) { return OK; }

uint32_t ObrotroAuthManager_CreateVpnAuthContext(uint32_t connection, const gateway_info *gateway, uint32_t flags, uint32_t *handle)
{
    struct obj *v;
    if (!get(connection, CONNECTION)) return INVALID_HANDLE;
    if (!gateway || !gateway->logon_point_url) return BAD_PARAMETER;
    uint32_t r = create(VPN, connection, &v, handle);
    if (r == OK) { v->url = u16dup(gateway->logon_point_url); v->flags = flags; }
    return r;
}

/* The VPN session may start at the gateway's logon point with no authorisation token. */
uint32_t ObrotroAuthManager_GetVpnAuthorizationInfo(uint32_t context, vpn_info **info)
{
    struct obj *v = get(context, VPN);
    if (!v) return INVALID_HANDLE;
    if (!info) return BAD_PARAMETER;
    logon(v->connection, v->flags);
    if (!v->vpn.session_logon_point_url) {
        v->vpn.authorization = u16dup(u"");
        v->vpn.session_logon_point_url = u16dup(v->url);
    }
    v->vpn.auth_result = AUTH_ACCESS_SUCCEEDED;
    *info = &v->vpn;
    return OK;
}

/* ---- HTTP requests sent by the SDK ---- */

uint32_t ObrotroAuthManager_CreateAMHttpRequest(uint32_t connection, uint32_t *handle)
{
    struct obj *h;
    if (!get(connection, CONNECTION)) return INVALID_HANDLE;
    return create(HTTP, connection, &h, handle);
}

static uint32_t set_string(struct obj *h, char **field, const char16_t *value)
{
    if (!h) return INVALID_HANDLE;
    free(*field);
    *field = value && *value ? narrow(value) : NULL;
    return OK;
}

uint32_t ObrotroAuthManager_SetRequestMethod(uint32_t request, const char16_t *method)
{
    struct obj *h = get(request, HTTP);
    return set_string(h, h ? &h->method : NULL, method);
}

uint32_t ObrotroAuthManager_SetRequestUserAgentSuffix(uint32_t request, const char16_t *suffix)
{
    struct obj *h = get(request, HTTP);
    return set_string(h, h ? &h->user_agent : NULL, suffix);
}

uint32_t ObrotroAuthManager_SetRequestUrl(uint32_t request, const char16_t *url)
{
    struct obj *h = get(request, HTTP);
    if (!h) return INVALID_HANDLE;
    free(h->url);
    h->url = u16dup(url);
    return OK;
}

/* The reference URL only chooses credentials, and there are none here. */
uint32_t ObrotroAuthManager_SetRequestReferenceUrl(uint32_t request, const char16_t *url)
{
    return get(request, HTTP) ? OK : INVALID_HANDLE;
}

uint32_t ObrotroAuthManager_SetRequestAuthenticationFlags(uint32_t request, uint32_t flags)
{
    struct obj *h = get(request, HTTP);
    if (!h) return INVALID_HANDLE;
    h->flags = flags;
    return OK;
}

uint32_t ObrotroAuthManager_SetRequestTimeoutSeconds(uint32_t request, uint32_t seconds)
{
    struct obj *h = get(request, HTTP);
    if (!h) return INVALID_HANDLE;
    h->timeout = seconds;
    return OK;
}

uint32_t ObrotroAuthManager_AddRequestHeader(uint32_t request, const char16_t *header)
{
    struct obj *h = get(request, HTTP);
    if (!h) return INVALID_HANDLE;
    if (!header || !*header) return BAD_PARAMETER;
    char *line = narrow(header);
    h->headers = curl_slist_append(h->headers, line);
    free(line);
    return OK;
}

uint32_t ObrotroAuthManager_SetRequestData(uint32_t request, const uint8_t *data, uint32_t length)
{
    struct obj *h = get(request, HTTP);
    if (!h) return INVALID_HANDLE;
    free(h->body);
    h->body = data ? malloc(length ? length : 1) : NULL;
    if (data) memcpy(h->body, data, length);
    h->body_len = data ? length : 0;
    return OK;
}

/* Keeps the status line's reason phrase and the header lines of the last response received. */
static size_t on_header(char *line, size_t size, size_t count, void *user)
{
    struct obj *h = user;
    size_t n = size * count, len = n;
    while (len && (line[len - 1] == '\r' || line[len - 1] == '\n')) len--;
    if (len > 5 && !memcmp(line, "HTTP/", 5)) {
        char *sp = memchr(line, ' ', len), *sp2 = sp ? memchr(sp + 1, ' ', line + len - sp - 1) : NULL;
        free(h->reason);
        h->reason = sp2 ? widen(sp2 + 1, line + len - sp2 - 1) : widen("", 0);
        free_headers(h->response_headers);
        h->response_headers = NULL;
        h->response_header_count = 0;
    } else if (len) {
        h->response_headers = realloc(h->response_headers, (h->response_header_count + 2) * sizeof(char16_t *));
        h->response_headers[h->response_header_count++] = widen(line, len);
        h->response_headers[h->response_header_count] = NULL;
    }
    return n;
}

/* Keeps the body as it came, still content-encoded: the caller decodes it. */
static size_t on_body(char *data, size_t size, size_t count, void *user)
{
    struct obj *h = user;
    size_t n = size * count;
    h->response_body = realloc(h->response_body, h->response_len + n);
    memcpy(h->response_body + h->response_len, data, n);
    h->response_len += n;
    return n;
}

uint32_t ObrotroAuthManager_SendRequestAndReceiveResponse(uint32_t request)
{
    struct obj *h = get(request, HTTP);
    if (!h) return INVALID_HANDLE;
    if (!h->url) return BAD_PARAMETER;
    logon(h->connection, h->flags);
    CURL *curl = curl_easy_init();
    if (!curl) return OUT_OF_MEMORY;
    char *url = narrow(h->url), agent[256];
    snprintf(agent, sizeof agent, h->user_agent ? "ObrotroAuthManager %s" : "ObrotroAuthManager", h->user_agent);
    curl_easy_setopt(curl, CURLOPT_URL, url);
    curl_easy_setopt(curl, CURLOPT_CUSTOMREQUEST, h->method ? h->method : "GET");
    curl_easy_setopt(curl, CURLOPT_NOBODY, (long)(h->method && !strcmp(h->method, "HEAD")));
    curl_easy_setopt(curl, CURLOPT_HTTPHEADER, h->headers);
    curl_easy_setopt(curl, CURLOPT_USERAGENT, agent);
    curl_easy_setopt(curl, CURLOPT_TIMEOUT, (long)(h->timeout ? h->timeout : 100));
    curl_easy_setopt(curl, CURLOPT_NOSIGNAL, 1L);
    if (h->body) {
        curl_easy_setopt(curl, CURLOPT_POSTFIELDSIZE, (long)h->body_len);
        curl_easy_setopt(curl, CURLOPT_COPYPOSTFIELDS, h->body);
    }
    curl_easy_setopt(curl, CURLOPT_HEADERFUNCTION, on_header);
    curl_easy_setopt(curl, CURLOPT_HEADERDATA, h);
    curl_easy_setopt(curl, CURLOPT_WRITEFUNCTION, on_body);
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, h);
    CURLcode code = curl_easy_perform(curl);
    long status = 0;
    curl_easy_getinfo(curl, CURLINFO_RESPONSE_CODE, &status);
    h->status = status;
    curl_easy_cleanup(curl);
    free(url);
    switch (code) {
    case CURLE_OK: return OK;
    case CURLE_OPERATION_TIMEDOUT: return HTTP_TIMEOUT;
    case CURLE_COULDNT_CONNECT: return HTTP_CANNOT_CONNECT;
    case CURLE_COULDNT_RESOLVE_HOST: return HTTP_NAME_NOT_RESOLVED;
    case CURLE_PEER_FAILED_VERIFICATION: h->trust_flags = TRUST_INVALID_CERTIFICATE; return HTTP_NOT_TRUSTED;
    default: return HTTP_REQUEST_FAILED;
    }
}

uint32_t ObrotroAuthManager_GetResponseStatusCode(uint32_t request, uint32_t *status)
{
    struct obj *h = get(request, HTTP);
    if (!h) return INVALID_HANDLE;
    if (!status) return BAD_PARAMETER;
    *status = h->status;
    return OK;
}

uint32_t ObrotroAuthManager_GetResponseReasonPhrase(uint32_t request, char16_t **reason)
{
    struct obj *h = get(request, HTTP);
    if (!h) return INVALID_HANDLE;
    if (!reason) return BAD_PARAMETER;
    *reason = u16dup(h->reason);
    return OK;
}

uint32_t ObrotroAuthManager_GetResponseHeaders(uint32_t request, char16_t ***headers)
{
    struct obj *h = get(request, HTTP);
    if (!h) return INVALID_HANDLE;
    if (!headers) return BAD_PARAMETER;
    *headers = calloc(h->response_header_count + 1, sizeof **headers);
    for (size_t i = 0; i < h->response_header_count; i++) (*headers)[i] = u16dup(h->response_headers[i]);
    return OK;
}

uint32_t ObrotroAuthManager_GetResponseServerCertificate(uint32_t request, void **certificate)
{
    if (!get(request, HTTP)) return INVALID_HANDLE;
    if (!certificate) return BAD_PARAMETER;
    *certificate = NULL;
    return OK;
}

uint32_t ObrotroAuthManager_GetResponseTrustFailureFlags(uint32_t request, uint32_t *flags)
{
    struct obj *h = get(request, HTTP);
    if (!h) return INVALID_HANDLE;
    if (!flags) return BAD_PARAMETER;
    *flags = h->trust_flags;
    return OK;
}

/* Hands out the raw body in order; 0 bytes read means its end. */
uint32_t ObrotroAuthManager_ReadResponseBodyStream(uint32_t request, uint8_t *buffer, uint32_t max, uint32_t *read)
{
    struct obj *h = get(request, HTTP);
    if (!h) return INVALID_HANDLE;
    if (!buffer || !read) return BAD_PARAMETER;
    size_t n = h->response_len - h->read_pos < max ? h->response_len - h->read_pos : max;
    if (n) memcpy(buffer, h->response_body + h->read_pos, n);
    h->read_pos += n;
    *read = n;
    return OK;
}

uint32_t ObrotroAuthManager_DestroyAMHttpRequest(uint32_t request)
{
    if (!get(request, HTTP)) return INVALID_HANDLE;
    destroy(request);
    return OK;
}
