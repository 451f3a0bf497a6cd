/* Stand-in for the MekNet native plug-in (a flat C API over Valve's GameNetworkingSockets, which no registry
 * serves): the functions MekNetNative.cs calls, over UDP on 127.0.0.1. A connection is keyed by the 64-bit net id
 * of the other end; messages are reliable and ordered (send modes 1 and 2, split into fragments and resent until
 * acknowledged) or unreliable (modes 0 and 3, one datagram each). The lobby server link is a connection like the
 * others, made by MekNet_ServerConnect. A peer link is made through signals, as the plug-in's ICE does: the one
 * connecting hands out (MekNet_TakeSignal) a signal with its address, the game carries it through the lobby server,
 * and the listening side (MekNet_ReceivedSignal) connects back. STUN and TURN settings are accepted and unused.
 *
 * Everything is done in the calls; MekNet_Poll receives, resends, pings and times out. The lobby server's closing
 * of the link is told (EventServerClosed) once the messages it sent before it have been read; the events of a link
 * the game closes itself are dropped with it. Each thread that calls in is
 * its own endpoint with its own socket and net id: a Player uses it from its main thread only, and a test can run
 * two lobbies on two threads of one process.
 *
 * MekNet_Bind is this stand-in's own, for the lobby server stand-in: it moves the endpoint to a fixed port. */

#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

enum { EventServerConnected = 1, EventServerClosed, EventPeerConnected, EventPeerClosed, EventPeerConnecting, EventLog };
enum { PacketConnect = 1, PacketAccept, PacketData, PacketUnreliable, PacketAck, PacketPing, PacketPong, PacketClose };

#define HEADER 9                 /* kind, sender's net id */
#define FRAGMENT 8192            /* the payload of one reliable datagram */
#define MAX_DATAGRAM 65000
#define WINDOW 128               /* fragments in flight on a connection */
#define MAX_QUEUED (4 << 20)     /* bytes a connection holds unsent or unacknowledged before a send is refused */
#define RESEND 0.2
#define CONNECT_EVERY 0.25
#define CONNECT_TIMEOUT 10.0
#define PING_EVERY 1.0
#define SILENCE_TIMEOUT 10.0
#define DEFAULT_PORT 3057

typedef struct Fragment {
    struct Fragment *next;
    uint32_t seq;
    int last;
    int size;
    double sent;
    unsigned char *data;
} Fragment;

typedef struct Message {
    struct Message *next;
    uint64_t peer;
    int size;
    unsigned char *data;
} Message;

typedef struct Event {
    struct Event *next;
    int type;
    uint64_t peer;
    char text[256];
} Event;

typedef struct Conn {
    struct Conn *next;
    uint64_t id;                 /* the other end's net id; 0 for the server until it answers */
    int server;
    int connected;
    int has_addr;
    struct sockaddr_in addr;
    double started, last_heard, last_ping, last_connect;
    int ping_ms;
    const char *closing;         /* the server's close, told once its messages have been read */
    uint32_t send_seq;
    Fragment *flight, *flight_tail;   /* sent, not yet acknowledged */
    Fragment *waiting, *waiting_tail; /* not yet sent */
    int in_flight;
    long queued;
    uint32_t recv_seq;
    Fragment *early;             /* arrived ahead of recv_seq, by seq */
    unsigned char *assembly;
    int assembly_size;
} Conn;

typedef struct Queue {
    Message *head, *tail;
} Queue;

typedef struct State {
    int sock;
    uint64_t id;
    int listening;
    Conn *conns;
    Queue server_in, peer_in, signals;
    Event *events, *events_tail;
} State;

static __thread State *g;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void put_u64(unsigned char *p, uint64_t v) { for (int i = 0; i < 8; i++) p[i] = (unsigned char)(v >> (8 * i)); }
static uint64_t get_u64(const unsigned char *p) { uint64_t v = 0; for (int i = 0; i < 8; i++) v |= (uint64_t)p[i] << (8 * i); return v; }
static void put_u32(unsigned char *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (unsigned char)(v >> (8 * i)); }
static uint32_t get_u32(const unsigned char *p) { uint32_t v = 0; for (int i = 0; i < 4; i++) v |= (uint32_t)p[i] << (8 * i); return v; }

static void copy_text(char *to, int size, const char *text)
{
    if (to == NULL || size <= 0) return;
    snprintf(to, (size_t)size, "%s", text);
}

static void event(int type, uint64_t peer, const char *text)
{
    Event *e = calloc(1, sizeof(Event));
    e->type = type;
    e->peer = peer;
    copy_text(e->text, sizeof e->text, text ? text : "");
    if (g->events_tail) g->events_tail->next = e; else g->events = e;
    g->events_tail = e;
}

/* Forgets the queued events of links the game closed itself: the server's, one peer's, or every peer's. */
static void drop_events(int server, uint64_t peer, int every_peer)
{
    Event *kept = NULL, *tail = NULL;
    for (Event *e = g->events, *next; e; e = next)
    {
        next = e->next;
        int of_server = e->type == EventServerConnected || e->type == EventServerClosed;
        int of_peer = e->type == EventPeerConnected || e->type == EventPeerClosed || e->type == EventPeerConnecting;
        if ((server && of_server) || (of_peer && (every_peer || e->peer == peer))) { free(e); continue; }
        e->next = NULL;
        if (tail) tail->next = e; else kept = e;
        tail = e;
    }
    g->events = kept;
    g->events_tail = tail;
}

static void push(Queue *q, uint64_t peer, const unsigned char *data, int size)
{
    Message *m = calloc(1, sizeof(Message));
    m->peer = peer;
    m->size = size;
    m->data = malloc(size > 0 ? (size_t)size : 1);
    memcpy(m->data, data, (size_t)size);
    if (q->tail) q->tail->next = m; else q->head = m;
    q->tail = m;
}

/* The first message of a queue into buffer: its size, 0 when none, minus the size needed when it does not fit. */
static int pop(Queue *q, uint64_t *peer, unsigned char *buffer, int capacity)
{
    Message *m = q->head;
    if (m == NULL) return 0;
    if (m->size > capacity) return -m->size;
    if (peer) *peer = m->peer;
    memcpy(buffer, m->data, (size_t)m->size);
    q->head = m->next;
    if (q->head == NULL) q->tail = NULL;
    int size = m->size;
    free(m->data);
    free(m);
    return size;
}

static void clear_queue(Queue *q)
{
    while (q->head) { Message *m = q->head; q->head = m->next; free(m->data); free(m); }
    q->tail = NULL;
}

static void free_fragments(Fragment *f)
{
    while (f) { Fragment *n = f->next; free(f->data); free(f); f = n; }
}

static int open_socket(int port)
{
    int sock = socket(AF_INET, SOCK_DGRAM, 0);
    if (sock < 0) return -1;
    struct sockaddr_in at;
    memset(&at, 0, sizeof at);
    at.sin_family = AF_INET;
    at.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    at.sin_port = htons((uint16_t)port);
    int size = 4 << 20;
    setsockopt(sock, SOL_SOCKET, SO_RCVBUF, &size, sizeof size);
    setsockopt(sock, SOL_SOCKET, SO_SNDBUF, &size, sizeof size);
    if (bind(sock, (struct sockaddr *)&at, sizeof at) != 0) { close(sock); return -1; }
    fcntl(sock, F_SETFL, fcntl(sock, F_GETFL, 0) | O_NONBLOCK);
    return sock;
}

static uint64_t new_id(void)
{
    uint64_t id = 0;
    FILE *random = fopen("/dev/urandom", "rb");
    if (random) { if (fread(&id, sizeof id, 1, random) != 1) id = 0; fclose(random); }
    if (id == 0) id = ((uint64_t)getpid() << 32) ^ (uint64_t)(now() * 1e6);
    return id ? id : 1;
}

/* This thread's endpoint, made on first use. */
static State *state(void)
{
    if (g) return g;
    g = calloc(1, sizeof(State));
    g->sock = open_socket(0);
    g->id = new_id();
    return g;
}

static Conn *find(uint64_t id)
{
    for (Conn *c = state()->conns; c; c = c->next)
        if (!c->server && c->id == id) return c;
    return NULL;
}

static Conn *server_conn(void)
{
    for (Conn *c = state()->conns; c; c = c->next)
        if (c->server) return c;
    return NULL;
}

static Conn *add_conn(uint64_t id, int server)
{
    Conn *c = calloc(1, sizeof(Conn));
    c->id = id;
    c->server = server;
    c->started = c->last_heard = now();
    c->ping_ms = -1;
    c->next = g->conns;
    g->conns = c;
    return c;
}

static void drop_conn(Conn *c)
{
    for (Conn **p = &g->conns; *p; p = &(*p)->next)
        if (*p == c) { *p = c->next; break; }
    free_fragments(c->flight);
    free_fragments(c->waiting);
    free_fragments(c->early);
    free(c->assembly);
    free(c);
}

static void send_packet(Conn *c, int kind, const unsigned char *body, int size)
{
    if (!c->has_addr || g->sock < 0) return;
    unsigned char packet[HEADER + FRAGMENT + 8];
    unsigned char *p = size + HEADER <= (int)sizeof packet ? packet : malloc((size_t)(size + HEADER));
    p[0] = (unsigned char)kind;
    put_u64(p + 1, g->id);
    if (size > 0) memcpy(p + HEADER, body, (size_t)size);
    sendto(g->sock, p, (size_t)(size + HEADER), 0, (struct sockaddr *)&c->addr, sizeof c->addr);
    if (p != packet) free(p);
}

static void send_fragment(Conn *c, Fragment *f)
{
    unsigned char body[5 + FRAGMENT];
    put_u32(body, f->seq);
    body[4] = (unsigned char)f->last;
    memcpy(body + 5, f->data, (size_t)f->size);
    send_packet(c, PacketData, body, 5 + f->size);
    f->sent = now();
}

/* Moves waiting fragments into flight while the window has room. */
static void flush(Conn *c)
{
    if (!c->connected) return;
    while (c->waiting && c->in_flight < WINDOW)
    {
        Fragment *f = c->waiting;
        c->waiting = f->next;
        if (c->waiting == NULL) c->waiting_tail = NULL;
        f->next = NULL;
        if (c->flight_tail) c->flight_tail->next = f; else c->flight = f;
        c->flight_tail = f;
        c->in_flight++;
        send_fragment(c, f);
    }
}

static int send_message(Conn *c, const unsigned char *data, int size, int mode)
{
    if (size < 0) return 0;
    if (mode == 0 || mode == 3)
    {
        if (!c->connected || size > MAX_DATAGRAM) return 0;
        send_packet(c, PacketUnreliable, data, size);
        return 1;
    }
    if (c->queued + size > MAX_QUEUED) return 0;
    int at = 0;
    do
    {
        int part = size - at > FRAGMENT ? FRAGMENT : size - at;
        Fragment *f = calloc(1, sizeof(Fragment));
        f->seq = c->send_seq++;
        f->size = part;
        f->last = at + part == size;
        f->data = malloc(part > 0 ? (size_t)part : 1);
        memcpy(f->data, data + at, (size_t)part);
        if (c->waiting_tail) c->waiting_tail->next = f; else c->waiting = f;
        c->waiting_tail = f;
        c->queued += part;
        at += part;
    } while (at < size);
    flush(c);
    return 1;
}

static void connected(Conn *c)
{
    if (c->connected) return;
    c->connected = 1;
    c->last_heard = now();
    event(c->server ? EventServerConnected : EventPeerConnected, c->server ? 0 : c->id, c->server ? "lobby server reached" : "connected");
    flush(c);
}

static void closed(Conn *c, const char *why)
{
    event(c->server ? EventServerClosed : EventPeerClosed, c->server ? 0 : c->id, why);
    drop_conn(c);
}

/* A whole reliable fragment in order: assembled, and the message handed on at its last fragment. */
static void deliver(Conn *c, Fragment *f)
{
    c->assembly = realloc(c->assembly, (size_t)(c->assembly_size + f->size + 1));
    memcpy(c->assembly + c->assembly_size, f->data, (size_t)f->size);
    c->assembly_size += f->size;
    if (!f->last) return;
    push(c->server ? &g->server_in : &g->peer_in, c->id, c->assembly, c->assembly_size);
    c->assembly_size = 0;
}

static void receive_data(Conn *c, const unsigned char *body, int size)
{
    if (size < 5) return;
    uint32_t seq = get_u32(body);
    unsigned char ack[4];
    put_u32(ack, seq);
    send_packet(c, PacketAck, ack, 4);
    if ((int32_t)(seq - c->recv_seq) < 0) return;   /* a resend of one already had */
    if ((int32_t)(seq - c->recv_seq) > WINDOW * 4) return;
    Fragment **p = &c->early;
    while (*p && (int32_t)((*p)->seq - seq) < 0) p = &(*p)->next;
    if (*p && (*p)->seq == seq) return;
    Fragment *f = calloc(1, sizeof(Fragment));
    f->seq = seq;
    f->last = body[4];
    f->size = size - 5;
    f->data = malloc(f->size > 0 ? (size_t)f->size : 1);
    memcpy(f->data, body + 5, (size_t)f->size);
    f->next = *p;
    *p = f;
    while (c->early && c->early->seq == c->recv_seq)
    {
        Fragment *next = c->early;
        c->early = next->next;
        deliver(c, next);
        c->recv_seq++;
        free(next->data);
        free(next);
    }
}

static void receive_ack(Conn *c, uint32_t seq)
{
    Fragment *prev = NULL;
    for (Fragment *f = c->flight; f; prev = f, f = f->next)
    {
        if (f->seq != seq) continue;
        if (prev) prev->next = f->next; else c->flight = f->next;
        if (c->flight_tail == f) c->flight_tail = prev;
        c->in_flight--;
        c->queued -= f->size;
        free(f->data);
        free(f);
        break;
    }
    flush(c);
}

static void receive_packet(const unsigned char *p, int size, const struct sockaddr_in *from)
{
    if (size < HEADER) return;
    int kind = p[0];
    uint64_t sender = get_u64(p + 1);
    const unsigned char *body = p + HEADER;
    int body_size = size - HEADER;
    Conn *c = find(sender);
    Conn *server = server_conn();
    /* The server is known by its address until its accept gives its net id; after that a packet from an earlier
     * server at the same address (one that has since gone) is not this one's. */
    if (c == NULL && server && (server->id == sender || (server->id == 0 && kind == PacketAccept
        && server->addr.sin_port == from->sin_port && server->addr.sin_addr.s_addr == from->sin_addr.s_addr)))
        c = server;
    if (kind == PacketConnect)
    {
        /* A listening endpoint takes anyone; otherwise only the peer it is connecting to. */
        if (c == NULL && !g->listening) return;
        if (c == NULL) { c = add_conn(sender, 0); event(EventPeerConnecting, sender, "connecting"); }
        c->addr = *from;
        c->has_addr = 1;
        send_packet(c, PacketAccept, NULL, 0);
        c->last_heard = now();
        connected(c);
        return;
    }
    if (c == NULL || c->closing) return;
    c->last_heard = now();
    switch (kind)
    {
        case PacketAccept:
            if (c->server) c->id = sender;
            if (!c->has_addr) { c->addr = *from; c->has_addr = 1; }
            connected(c);
            break;
        case PacketData:
            if (c->connected) receive_data(c, body, body_size);
            break;
        case PacketUnreliable:
            if (c->connected) push(c->server ? &g->server_in : &g->peer_in, c->id, body, body_size);
            break;
        case PacketAck:
            if (body_size >= 4) receive_ack(c, get_u32(body));
            break;
        case PacketPing:
            send_packet(c, PacketPong, body, body_size);
            break;
        case PacketPong:
            if (body_size >= 8)
            {
                double sent;
                memcpy(&sent, body, sizeof sent);
                c->ping_ms = (int)((now() - sent) * 1000 + 0.5);
            }
            break;
        case PacketClose:
            if (c->server) c->closing = "the lobby server closed the connection";
            else closed(c, "closed by the peer");
            break;
    }
}

static void tick(Conn *c, double t)
{
    if (c->closing)
    {
        if (g->server_in.head == NULL) closed(c, c->closing);
        return;
    }
    if (!c->connected)
    {
        if (t - c->started > CONNECT_TIMEOUT)
        {
            closed(c, c->server ? "the lobby server did not answer" : "timed out connecting");
            return;
        }
        if (c->has_addr && t - c->last_connect >= CONNECT_EVERY)
        {
            c->last_connect = t;
            send_packet(c, PacketConnect, NULL, 0);
        }
        return;
    }
    if (t - c->last_heard > SILENCE_TIMEOUT)
    {
        closed(c, c->server ? "the lobby server stopped answering" : "timed out");
        return;
    }
    if (t - c->last_ping >= PING_EVERY)
    {
        c->last_ping = t;
        unsigned char body[8];
        memcpy(body, &t, sizeof t);
        send_packet(c, PacketPing, body, 8);
    }
    for (Fragment *f = c->flight; f; f = f->next)
        if (t - f->sent >= RESEND) send_fragment(c, f);
}

static void close_conn(Conn *c)
{
    send_packet(c, PacketClose, NULL, 0);
    drop_conn(c);
}

EXPORT int MekNet_Init(char *error, int error_size)
{
    if (state()->sock < 0)
    {
        copy_text(error, error_size, strerror(errno));
        return 0;
    }
    return 1;
}

static void teardown(int say_goodbye)
{
    if (g == NULL) return;
    while (g->conns) { if (say_goodbye) close_conn(g->conns); else drop_conn(g->conns); }
    clear_queue(&g->server_in);
    clear_queue(&g->peer_in);
    clear_queue(&g->signals);
    while (g->events) { Event *e = g->events; g->events = e->next; free(e); }
    if (g->sock >= 0) close(g->sock);
    free(g);
    g = NULL;
}

EXPORT void MekNet_Shutdown(void) { teardown(1); }

EXPORT void MekNet_Kill(void) { teardown(0); }

EXPORT uint64_t MekNet_LocalNetId(void) { return state()->id; }

EXPORT void MekNet_SetStunServers(const char *list) { (void)list; }

EXPORT void MekNet_SetTurnServer(const char *server, const char *user, const char *password)
{
    (void)server; (void)user; (void)password;
}

EXPORT int MekNet_Bind(int port)
{
    int sock = open_socket(port);
    if (sock < 0) return 0;
    if (state()->sock >= 0) close(g->sock);
    g->sock = sock;
    return 1;
}

EXPORT void MekNet_Poll(void)
{
    unsigned char packet[65536];
    state();
    for (;;)
    {
        struct sockaddr_in from;
        socklen_t length = sizeof from;
        ssize_t size = recvfrom(g->sock, packet, sizeof packet, 0, (struct sockaddr *)&from, &length);
        if (size < 0)
        {
            if (errno == EINTR || errno == ECONNREFUSED) continue;
            break;
        }
        receive_packet(packet, (int)size, &from);
    }
    double t = now();
    Conn *c = g->conns;
    while (c)
    {
        Conn *next = c->next;
        tick(c, t);
        c = next;
    }
}

EXPORT int MekNet_PollEvent(int *type, uint64_t *peer, char *text, int text_size)
{
    Event *e = state()->events;
    if (e == NULL) return 0;
    g->events = e->next;
    if (g->events == NULL) g->events_tail = NULL;
    *type = e->type;
    *peer = e->peer;
    copy_text(text, text_size, e->text);
    free(e);
    return 1;
}

EXPORT int MekNet_ServerConnect(const char *address, char *error, int error_size)
{
    char host[256];
    int port = DEFAULT_PORT;
    copy_text(host, sizeof host, address ? address : "");
    char *colon = strrchr(host, ':');
    if (colon) { port = atoi(colon + 1); *colon = 0; }
    struct addrinfo hints, *found = NULL;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_INET;
    hints.ai_socktype = SOCK_DGRAM;
    if (host[0] == 0 || port <= 0 || port > 65535 || getaddrinfo(host, NULL, &hints, &found) != 0 || found == NULL)
    {
        copy_text(error, error_size, "Bad lobby server address");
        return 0;
    }
    Conn *old = server_conn();
    if (old) close_conn(old);
    drop_events(1, 0, 0);
    Conn *c = add_conn(0, 1);
    c->addr = *(struct sockaddr_in *)found->ai_addr;
    c->addr.sin_port = htons((uint16_t)port);
    c->has_addr = 1;
    freeaddrinfo(found);
    c->last_connect = now();
    send_packet(c, PacketConnect, NULL, 0);
    return 1;
}

EXPORT void MekNet_ServerClose(void)
{
    Conn *c = server_conn();
    if (c) close_conn(c);
    clear_queue(&state()->server_in);
    drop_events(1, 0, 0);
}

EXPORT int MekNet_ServerSend(const unsigned char *data, int size)
{
    Conn *c = server_conn();
    return c ? send_message(c, data, size, 1) : 0;
}

EXPORT int MekNet_ServerReceive(unsigned char *buffer, int capacity)
{
    return pop(&state()->server_in, NULL, buffer, capacity);
}

EXPORT int MekNet_TakeSignal(uint64_t *peer, unsigned char *buffer, int capacity)
{
    return pop(&state()->signals, peer, buffer, capacity);
}

/* A signal is the sender's address: the IPv4 address and the port, in network order. */
EXPORT int MekNet_ReceivedSignal(uint64_t from, const unsigned char *data, int size)
{
    if (size < 6) return 0;
    Conn *c = find(from);
    if (c == NULL && !state()->listening) return 0;
    if (c == NULL) { c = add_conn(from, 0); event(EventPeerConnecting, from, "connecting"); }
    c->addr.sin_family = AF_INET;
    memcpy(&c->addr.sin_addr.s_addr, data, 4);
    memcpy(&c->addr.sin_port, data + 4, 2);
    c->has_addr = 1;
    c->last_connect = now();
    send_packet(c, PacketConnect, NULL, 0);
    return 1;
}

EXPORT int MekNet_P2PListen(void)
{
    state()->listening = 1;
    return g->sock >= 0;
}

EXPORT void MekNet_P2PCloseAll(void)
{
    state()->listening = 0;
    Conn *c = g->conns;
    while (c)
    {
        Conn *next = c->next;
        if (!c->server) close_conn(c);
        c = next;
    }
    clear_queue(&g->peer_in);
    clear_queue(&g->signals);
    drop_events(0, 0, 1);
}

EXPORT int MekNet_P2PConnect(uint64_t peer)
{
    if (find(peer)) return 1;
    add_conn(peer, 0);
    struct sockaddr_in at;
    socklen_t length = sizeof at;
    if (getsockname(g->sock, (struct sockaddr *)&at, &length) != 0) return 0;
    unsigned char signal[6];
    memcpy(signal, &at.sin_addr.s_addr, 4);
    memcpy(signal + 4, &at.sin_port, 2);
    push(&g->signals, peer, signal, 6);
    return 1;
}

EXPORT void MekNet_P2PClose(uint64_t peer)
{
    Conn *c = find(peer);
    if (c) close_conn(c);
    drop_events(0, peer, 0);
}

EXPORT int MekNet_P2PSend(uint64_t peer, const unsigned char *data, int size, int reliable)
{
    Conn *c = find(peer);
    return c ? send_message(c, data, size, reliable) : 0;
}

EXPORT int MekNet_P2PPing(uint64_t peer)
{
    Conn *c = find(peer);
    return c && c->connected ? c->ping_ms : -1;
}

EXPORT int MekNet_P2PReceive(uint64_t *peer, unsigned char *buffer, int capacity)
{
    return pop(&state()->peer_in, peer, buffer, capacity);
}
