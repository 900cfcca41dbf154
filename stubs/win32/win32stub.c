/*
 * Stand-in for the Windows API with a simulated reader. It is not Windows and not a device.
 *
 * Exports the kernel32.dll, setupapi.dll and hid.dll functions that DeviceSDK's Win32SDK
 * declares, loaded under Mono through the <dllmap> in DeviceSDK.dll.config. Each open of COMn
 * (serial) or of the listed HID path starts a fresh simulated reader that speaks the device side
 * of SerialPort.Packet.cs and HidPort.Packet.cs and answers the device classes' commands.
 * Settings are read at each open: DEVICESDK_TAGS, DEVICESDK_PASSWORD, DEVICESDK_MODEL and
 * DEVICESDK_NODES (see README.md).
 */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define SLOTS 64
#define HANDLE_BASE 100
#define HID_PATH "\\\\?\\hid#vid_2008&pid_f0fa#stand-in#{4d1e55b2-f16f-11cf-88cb-001111000030}"

/* device error codes of the simulated reader */
#define E_LEN 0x6700
#define E_PWD 0x6982
#define E_LOCKED 0x6985
#define E_NOCARD 0x6A82
#define E_RANGE 0x6A83
#define E_INS 0x6D00

typedef struct { char id[16]; uint8_t rep; uint8_t name[30]; } Task;

typedef struct
{
    int used, hid, bt;
    uint8_t rx[300]; int rxLen, inFrame, esc;          /* serial frame being received */
    uint8_t out[16384]; int outLen;                     /* pending output: bytes, or 64-byte HID packets */
    uint32_t rdConst, rdMult;                           /* COMMTIMEOUTS read limits */
    uint8_t cmd[2048]; int cmdLen, busy;                /* command being received or answered */
    uint8_t rsp[2048]; int rspLen, rspCount; uint8_t rspOpt;
    int liveSent;
    char tagType[32][16]; uint8_t tagData[32][64]; int tagLen[32], ntag;
    char pwd[8];
    uint8_t rec[256][32]; int nrec;
    uint8_t set[4], kb[2];
    char cur[16]; Task task[64]; int ntask, editing;
    uint8_t mem[64][4]; int card, active;
    uint8_t em[32][6]; int nem;
    uint8_t race[12]; int raceSet;
    uint8_t sys[64]; int sysLen;
    uint8_t eui[32][8]; uint16_t nid[32]; int nnode;
} Reader;

static Reader g_reader[SLOTS];
static int g_next;
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

static Reader *get(intptr_t h)
{
    if (h < HANDLE_BASE || h >= HANDLE_BASE + SLOTS || !g_reader[h - HANDLE_BASE].used)
        return NULL;
    return &g_reader[h - HANDLE_BASE];
}

static uint8_t crc8(uint8_t crc, const uint8_t *p, int n)
{
    while (n-- > 0)
    {
        crc ^= *p++;
        for (int j = 0; j < 8; j++)
            crc = (crc & 0x80) ? (uint8_t)((crc << 1) ^ 0x1D) : (uint8_t)(crc << 1);
    }
    return crc;
}

static int hex(const char *s, uint8_t *out, int max)
{
    int n = 0;
    while (n < max && isxdigit((unsigned char)s[0]) && isxdigit((unsigned char)s[1]))
    {
        unsigned v;
        sscanf(s, "%2x", &v);
        out[n++] = (uint8_t)v;
        s += 2;
    }
    return n;
}

static uint32_t le32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static void put32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

static void put(Reader *r, const uint8_t *p, int n)
{
    if (r->outLen + n <= (int)sizeof(r->out))
    {
        memcpy(r->out + r->outLen, p, n);
        r->outLen += n;
    }
}

static void take(Reader *r, uint8_t *p, int n)
{
    memcpy(p, r->out, n);
    memmove(r->out, r->out + n, r->outLen - n);
    r->outLen -= n;
}

/* One packet: header, payload, CRC-8; on serial framed with 0x1a/0x17 after a 4-byte address. */
static void send_packet(Reader *r, uint8_t ctl, uint8_t opt, uint8_t idx, const uint8_t *d, int len)
{
    uint8_t p[68] = { 0xff, 0xff, 0xff, 0xff, ctl, opt, idx, (uint8_t)len };
    memcpy(p + 8, d, len);
    p[8 + len] = crc8(0xff, p + 4, 4 + len);
    if (r->hid)
    {
        put(r, p + 4, 64);
        return;
    }
    uint8_t b = 0x1a;
    put(r, &b, 1);
    for (int i = 0; i < 9 + len; i++)
    {
        if (p[i] == 0x1a || p[i] == 0x17 || p[i] == 0x1b)
        {
            uint8_t e[2] = { 0x1b, (uint8_t)(p[i] | 0x80) };
            put(r, e, 2);
        }
        else
            put(r, &p[i], 1);
    }
    b = 0x17;
    put(r, &b, 1);
}

static void send_reply(Reader *r, int idx)
{
    int size = r->hid ? 59 : 55;
    int len = r->rspLen - idx * size < size ? r->rspLen - idx * size : size;
    send_packet(r, 0x20, r->rspOpt, (uint8_t)idx, r->rsp + idx * size, len);
    if (idx + 1 == r->rspCount)
        r->busy = 0;
}

static void add_record(Reader *r, uint8_t type, const uint8_t *d, int len)
{
    if (r->nrec == 256)
        return;
    uint8_t *p = r->rec[r->nrec++];
    memset(p, 0, 32);
    put32(p, (uint32_t)(time(NULL) - 946684800));
    p[4] = type;
    p[5] = (uint8_t)(len > 26 ? 26 : len);
    memcpy(p + 6, d, p[5]);
}

static int find_tag(Reader *r, const char *type)
{
    for (int i = 0; i < r->ntag; i++)
        if (!strcmp(r->tagType[i], type) && r->tagLen[i] >= 0)
            return i;
    return -1;
}

static int find_node(Reader *r, const uint8_t *eui, int nid)
{
    for (int i = 0; i < r->nnode; i++)
        if (eui ? !memcmp(r->eui[i], eui, 8) : r->nid[i] == nid)
            return i;
    return -1;
}

/* Hitag S page write rules: page 0 holds the UID, a locked config byte can't change, fused pages refuse. */
static int page_writable(Reader *r, int pg, const uint8_t *d)
{
    static const int start[] = { 4, 6, 8, 12, 16, 24, 32, 48, 64 };
    if (pg <= 0 || pg >= 64)
        return 0;
    if (pg == 1)
        return !(r->mem[1][1] & 0x02) || d[1] == r->mem[1][1];
    for (int k = 0; k < 8; k++)
        if (pg >= start[k] && pg < start[k + 1] && (r->mem[1][2] & (0x80 >> k)))
            return 0;
    return 1;
}

static void write_page(Reader *r, int pg, const uint8_t *d)
{
    uint8_t fuse = r->mem[1][2];
    memcpy(r->mem[pg], d, 4);
    if (pg == 1)
        r->mem[1][2] |= fuse;   /* fuse bits are only ever set */
}

static void add_task(Reader *r, const uint8_t *id, uint8_t rep, const uint8_t *name)
{
    Task *t = &r->task[r->ntask++];
    memcpy(t->id, id, 16);
    t->rep = rep;
    memset(t->name, 0, 30);
    if (name)
        memcpy(t->name, name, 30);
}

/* Runs the command in r->cmd; the reply parameters go to o, their length to *olen. */
static int execute(Reader *r, uint8_t *o, int *olen)
{
    uint8_t cla = r->cmd[0], ins = r->cmd[1], *p = r->cmd + 4;
    int plen = r->cmd[2] | r->cmd[3] << 8, n;
    static const int8_t setting[] = { -1, -1, -1, 0, 0, 1, 1, 2, 2, -1, -1, 3, 3 };
    static const char *caption = "Stand-in|ZB-SIM|ZigBee|0001|SIM0001|ZBFW|1.0|ZBHW|1.0|Coordinator|DeviceSDK|stand-in|1.0|1|01";
    *olen = 0;
    if (plen > r->cmdLen - 4)
        return E_LEN;
    if (cla == 0x41)
    {
        if (r->bt && ins > 0x0E)
            return E_INS;
        if (ins < sizeof(setting) && setting[ins] >= 0)
        {
            if (ins & 1)
                o[(*olen)++] = r->set[setting[ins]];
            else if (plen < 1)
                return E_LEN;
            else
                r->set[setting[ins]] = p[0];
            return 0;
        }
        switch (ins)
        {
        case 0x00:
            if (plen < 12)
                return E_LEN;
            if (memcmp(p, r->pwd, 8))
                return E_PWD;
            n = le32(p + 8);
            if (n == 0 || n > r->nrec)
                n = r->nrec;
            memmove(r->rec, r->rec + n, (r->nrec - n) * 32);
            r->nrec -= n;
            return 0;
        case 0x01:
            put32(o, r->nrec);
            *olen = 4;
            return 0;
        case 0x02:
            n = plen < 4 ? -1 : le32(p) == 0xFFFF ? 0 : (int)le32(p);
            if (n < 0 || n >= r->nrec)
                return E_RANGE;
            memcpy(o, r->rec[n], 32);
            *olen = 32;
            return 0;
        case 0x09:
            if (plen < 16)
                return E_LEN;
            memcpy(r->cur, p, 16);
            for (n = 0; n < r->ntask && memcmp(r->task[n].id, p, 16); n++)
                ;
            if (n == r->ntask && n < 64)
                add_task(r, p, 0, NULL);
            else if (!r->bt)
                return 0;
            /* the BT handheld adds a task record at every call, the PT scanner once a name */
            add_record(r, 0xFF, p, 16);
            return 0;
        case 0x0A:
            memcpy(o, r->cur, 16);
            *olen = 16;
            return 0;
        case 0x0D:
            /* the BT handheld counts the task records it holds */
            for (int i = n = 0; r->bt && i < r->nrec; i++)
                n += r->rec[i][4] == 0xFF;
            put32(o, r->bt ? n : r->ntask);
            *olen = 4;
            return 0;
        case 0x0E:
            n = plen < 4 ? -1 : (int)le32(p);
            if (r->bt)
            {
                /* task n (from 1): its task record up to the record before the next one */
                int first = -1, last = r->nrec - 1;
                for (int i = 0, k = 0; i < r->nrec; i++)
                {
                    if (r->rec[i][4] != 0xFF)
                        continue;
                    if (++k == n)
                        first = i;
                    else if (k == n + 1)
                    {
                        last = i - 1;
                        break;
                    }
                }
                if (first < 0)
                    return E_RANGE;
                put32(o, first);
                put32(o + 4, last);
                *olen = 8;
                return 0;
            }
            if (n < 0 || n >= r->ntask)
                return E_RANGE;
            memcpy(o, r->task[n].id, 16);
            o[16] = r->task[n].rep;
            o[17] = 0;
            memcpy(o + 18, r->task[n].name, 30);
            *olen = 48;
            return 0;
        case 0x0F:
            memcpy(o, r->kb, 2);
            *olen = 2;
            return 0;
        case 0x10:
            if (plen < 2)
                return E_LEN;
            memcpy(r->kb, p, 2);
            return 0;
        case 0x11:
            r->editing = 1;
            r->ntask = 0;
            return 0;
        case 0x12:
            if (!r->editing || r->ntask == 64)
                return E_RANGE;
            if (plen < 48)
                return E_LEN;
            add_task(r, p, p[16], p + 18);
            put32(o, r->ntask - 1);
            *olen = 4;
            return 0;
        case 0x13:
            r->editing = 0;
            put32(o, r->ntask);
            *olen = 4;
            return 0;
        }
    }
    else if (cla == 0x45)
    {
        if (ins == 0)
        {
            if (plen < 12)
                return E_LEN;
            memcpy(r->race, p, 12);
            r->raceSet = 1;
            return 0;
        }
        if (ins == 1 && r->raceSet)
        {
            memcpy(o, r->race, 12);
            *olen = 12;
            return 0;
        }
        if (ins == 2)
            return 0;
        if (ins == 3)
        {
            *olen = sprintf((char *)o, "SAM%015d", 1);
            return 0;
        }
        n = plen < 2 ? -1 : p[0] | p[1] << 8;
        if ((ins == 4 || ins == 5) && n >= 0 && n < r->nrec)
        {
            /* a record item is the race id, the scan time and 8 tag bytes; an upload item the tag bytes */
            memcpy(o, r->race, 4);
            memcpy(o + 4, r->rec[n], 4);
            memcpy(o + 8, r->rec[n] + 6, 8);
            *olen = ins == 4 ? 16 : 8;
            if (ins == 5)
                memmove(o, o + 8, 8);
            return 0;
        }
        return ins <= 5 ? E_RANGE : E_INS;
    }
    else if (cla == 0x51)
    {
        switch (ins)
        {
        case 0x00:
        {
            const char *s = caption;
            for (n = plen < 1 ? 0 : p[0] - 0x10; n > 0 && s; n--)
                s = strchr(s, '|') ? strchr(s, '|') + 1 : NULL;
            if (plen < 1 || p[0] < 0x10 || !s)
                return E_RANGE;
            *olen = strchr(s, '|') ? (int)(strchr(s, '|') - s) : (int)strlen(s);
            memcpy(o, s, *olen);
            return 0;
        }
        case 0x01:
            memset(r->sys, 0, sizeof(r->sys));
            memcpy(r->sys, p, plen < 64 ? plen : 64);
            r->sysLen = plen < 48 ? 48 : plen < 64 ? plen : 64;
            return 0;
        case 0x02:
        case 0x08:
            memcpy(o, r->sys, r->sysLen);
            *olen = r->sysLen;
            return 0;
        case 0x03:
            if ((n = plen < 8 ? -1 : find_node(r, p, 0)) < 0)
                return E_RANGE;
            o[0] = (uint8_t)r->nid[n];
            o[1] = r->nid[n] >> 8;
            *olen = 2;
            return 0;
        case 0x06:
            if ((n = plen < 2 ? -1 : find_node(r, NULL, p[0] | p[1] << 8)) < 0)
                return E_RANGE;
            memcpy(o, r->eui[n], 8);
            *olen = 8;
            return 0;
        case 0x09:
            put32(o, r->nnode);
            *olen = 4;
            return 0;
        case 0x0A:
            if (plen < 1 || p[0] >= r->nnode)
                return E_RANGE;
            memcpy(o, r->eui[p[0]], 8);
            o[8] = 0;
            o[9] = 0;
            o[10] = (uint8_t)r->nid[p[0]];
            o[11] = r->nid[p[0]] >> 8;
            *olen = 12;
            return 0;
        case 0x0B:
            r->nnode = 0;
            return 0;
        case 0x07:
            return 0;
        case 0x04:
        case 0x05:
            /* the node answers by echoing the payload frame that follows the id and the APS header */
            if (plen < 13 || (ins == 4 ? find_node(r, NULL, p[0] | p[1] << 8) < 0 : r->nnode == 0))
                return E_RANGE;
            memcpy(o, p + 13, plen - 13);
            *olen = plen - 13;
            return 0;
        }
    }
    else if (cla == 0x11 && ins == 4 && plen >= 3)
    {
        int sub = p[2], pg = plen > 3 ? p[3] : 0;
        if (sub == 0)
        {
            if (!r->card)
                return E_NOCARD;
            r->active = 1;
            memcpy(o, r->mem[0], 8);
            *olen = 8;
            return 0;
        }
        if (!r->active)
            return E_NOCARD;
        switch (sub)
        {
        case 2:
            if (pg >= 64)
                return E_RANGE;
            memcpy(o, r->mem[pg], 4);
            *olen = 4;
            return 0;
        case 3:
            if (plen < 8)
                return E_LEN;
            if (!page_writable(r, pg, p + 4))
                return E_LOCKED;
            write_page(r, pg, p + 4);
            return 0;
        case 4:
            r->active = 0;
            return 0;
        case 5:
            if (pg >= 16)
                return E_RANGE;
            memcpy(o, r->mem[pg * 4], 16);
            *olen = 16;
            return 0;
        case 6:
            if (plen < 20)
                return E_LEN;
            for (n = 0; n < 4; n++)
                if (pg >= 16 || !page_writable(r, pg * 4 + n, p + 4 + n * 4))
                    return E_LOCKED;
            for (n = 0; n < 4; n++)
                write_page(r, pg * 4 + n, p + 4 + n * 4);
            return 0;
        }
    }
    else if (cla == 0x11 && ins == 5 && plen >= 3)
    {
        switch (p[2])
        {
        case 0:
            r->nem = 0;
            for (int i = 0; i < r->ntag && r->nem < 32; i++)
            {
                if (strcmp(r->tagType[i], "EM4026") || r->tagLen[i] < 0)
                    continue;
                memset(r->em[r->nem], 0, 6);
                memcpy(r->em[r->nem++], r->tagData[i], r->tagLen[i] < 6 ? r->tagLen[i] : 6);
            }
            return 0;
        case 1:
            return 0;
        case 5:
            r->nem = 0;
            return 0;
        case 2:
            o[0] = (uint8_t)r->nem;
            *olen = 1;
            return 0;
        case 3:
            if (plen < 4 || p[3] >= r->nem)
                return E_RANGE;
            memcpy(o, r->em[p[3]], 6);
            *olen = 6;
            return 0;
        }
    }
    return E_INS;
}

/* A packet from the host: a request for a reply packet, or one packet of a command. */
static void on_packet(Reader *r, const uint8_t *p)
{
    uint8_t opt = p[1], idx = p[2], len = p[3];
    if (p[0] & 0x80)
    {
        if (r->rspCount && opt == r->rspOpt && idx < r->rspCount)
            send_reply(r, idx);
        return;
    }
    if (idx == 0)
        r->cmdLen = 0;
    r->busy = 1;
    if (r->cmdLen + len <= (int)sizeof(r->cmd))
    {
        memcpy(r->cmd + r->cmdLen, p + 4, len);
        r->cmdLen += len;
    }
    if (idx + 1 < (opt & 0x3f))
    {
        if (!r->hid)
            send_packet(r, 0x80, opt, idx + 1, NULL, 0);
        return;
    }
    int olen, size = r->hid ? 59 : 55;
    int err = r->cmdLen < 4 ? E_LEN : execute(r, r->rsp + 4, &olen);
    if (err)
        olen = 0;
    r->rsp[0] = (uint8_t)err;
    r->rsp[1] = err >> 8;
    r->rsp[2] = (uint8_t)olen;
    r->rsp[3] = olen >> 8;
    r->rspLen = 4 + olen;
    r->rspCount = (r->rspLen + size - 1) / size;
    r->rspOpt = (uint8_t)((opt & 0xc0) | r->rspCount);
    for (int i = 0; i < (r->hid ? r->rspCount : 1); i++)
        send_reply(r, i);
}

static void open_reader(Reader *r, int hid)
{
    const char *s = getenv("DEVICESDK_TAGS"), *m = getenv("DEVICESDK_MODEL"), *w = getenv("DEVICESDK_PASSWORD");
    static const char *types[] = { "ID64", "FDXB", "HDX", "FDXM", "HITAGS", "AUTH", "CRYPT", "PET", "BARCODE", "TASK" };
    static const uint8_t codes[] = { 0x20, 0x40, 0x10, 0x41, 0x80, 0xA0, 0xA0, 0x81, 0xF0, 0xFF };
    memset(r, 0, sizeof(*r));
    r->used = 1;
    r->hid = hid;
    r->rdConst = 2000;
    r->bt = m && !strcasecmp(m, "BT");
    memcpy(r->pwd, w ? w : r->bt ? "FOFIA305" : "CHANGEME", w && strlen(w) < 8 ? strlen(w) : 8);
    r->sysLen = 48;
    while (s && *s && r->ntag < 32)
    {
        while (*s == ';' || *s == ' ')
            s++;
        int k = 0;
        while (*s && *s != '=' && *s != ';' && k < 15)
            r->tagType[r->ntag][k++] = (char)toupper((unsigned char)*s++);
        if (*s == '=')
        {
            r->tagLen[r->ntag] = hex(s + 1, r->tagData[r->ntag], 64);
            r->ntag++;
        }
        else if (k)
            r->tagLen[r->ntag++] = -1;   /* a text line with no '=', sent live only */
        s = strchr(s, ';');
    }
    for (int i = 0; i < r->ntag; i++)
    {
        uint8_t code = 0;
        for (int k = 0; k < (int)sizeof(codes); k++)
            if (!strcmp(r->tagType[i], types[k]))
                code = codes[k];
        if (r->tagLen[i] >= 0)
            add_record(r, code, r->tagData[i], r->tagLen[i]);
    }
    int t = find_tag(r, "HITAGS");
    if (t >= 0)
    {
        /* UID, page 1, then the data pages from page 4 */
        r->card = 1;
        memcpy(r->mem[0], r->tagData[t], 8);
        if (r->tagLen[t] > 8)
            memcpy(r->mem[4], r->tagData[t] + 8, r->tagLen[t] - 8);
    }
    for (s = getenv("DEVICESDK_NODES"); s && *s && r->nnode < 32; s = strchr(s, ';') ? strchr(s, ';') + 1 : NULL)
    {
        unsigned id;
        if (hex(s, r->eui[r->nnode], 8) == 8 && s[16] == ':' && sscanf(s + 17, "%x", &id) == 1)
            r->nid[r->nnode++] = (uint16_t)id;
    }
}

/* ---- kernel32.dll ---- */

intptr_t CreateFileA(const char *name, uint32_t access, uint32_t share, void *sa, uint32_t disp, uint32_t flags, void *tmpl)
{
    int hid = !strcmp(name, HID_PATH);
    if (!strncmp(name, "\\\\.\\", 4))
        name += 4;
    if (!hid && (strncasecmp(name, "COM", 3) || !name[3] || strspn(name + 3, "0123456789") != strlen(name + 3)))
        return -1;
    pthread_mutex_lock(&g_lock);
    intptr_t h = -1;
    for (int i = 0; i < SLOTS && h < 0; i++, g_next = (g_next + 1) % SLOTS)
    {
        if (!g_reader[g_next].used)
        {
            open_reader(&g_reader[g_next], hid);
            h = HANDLE_BASE + g_next;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return h;
}

int CloseHandle(intptr_t h)
{
    pthread_mutex_lock(&g_lock);
    Reader *r = get(h);
    if (r)
        r->used = 0;
    pthread_mutex_unlock(&g_lock);
    return r != NULL;
}

int ReadFile(intptr_t h, uint8_t *buf, uint32_t n, uint32_t *nread, void *ovl)
{
    *nread = 0;
    pthread_mutex_lock(&g_lock);
    Reader *r = get(h);
    if (!r || r->hid)
    {
        pthread_mutex_unlock(&g_lock);
        return 0;
    }
    if (!r->outLen && !r->busy && !r->inFrame && !r->liveSent)
    {
        /* live text: each tag once, as ":TYPE=HEX\r" */
        r->liveSent = 1;
        for (int i = 0; i < r->ntag; i++)
        {
            char line[200];
            int k = sprintf(line, r->tagLen[i] < 0 ? ":%s" : ":%s=", r->tagType[i]);
            for (int j = 0; j < r->tagLen[i] && j < 26; j++)   /* as the stored record */
                k += sprintf(line + k, "%02X", r->tagData[i][j]);
            line[k++] = '\r';
            put(r, (uint8_t *)line, k);
        }
    }
    struct timespec t0, t;
    clock_gettime(CLOCK_MONOTONIC, &t0);
    long limit = r->rdConst + (long)r->rdMult * n;
    for (;;)
    {
        if (!get(h))
            break;
        if (r->outLen)
        {
            *nread = n < (uint32_t)r->outLen ? n : (uint32_t)r->outLen;
            take(r, buf, *nread);
            break;
        }
        clock_gettime(CLOCK_MONOTONIC, &t);
        if ((t.tv_sec - t0.tv_sec) * 1000 + (t.tv_nsec - t0.tv_nsec) / 1000000 >= limit)
            break;
        pthread_mutex_unlock(&g_lock);
        usleep(1000);
        pthread_mutex_lock(&g_lock);
    }
    pthread_mutex_unlock(&g_lock);
    return 1;
}

int WriteFile(intptr_t h, const uint8_t *buf, uint32_t n, uint32_t *nwritten, void *ovl)
{
    pthread_mutex_lock(&g_lock);
    Reader *r = get(h);
    for (uint32_t i = 0; r && !r->hid && i < n; i++)
    {
        uint8_t b = buf[i];
        if (b == 0x1a)
        {
            r->inFrame = 1;
            r->rxLen = r->esc = 0;
        }
        else if (b == 0x17 && r->inFrame)
        {
            uint8_t *p = r->rx + 4;
            r->inFrame = 0;
            if (r->rxLen >= 9 && 9 + p[3] <= r->rxLen && crc8(0xff, p, 4 + p[3]) == p[4 + p[3]])
                on_packet(r, p);
        }
        else if (b == 0x1b)
            r->esc = 1;
        else if (r->inFrame && r->rxLen < (int)sizeof(r->rx))
        {
            r->rx[r->rxLen++] = r->esc ? b & 0x7f : b;
            r->esc = 0;
        }
    }
    *nwritten = r && !r->hid ? n : 0;
    pthread_mutex_unlock(&g_lock);
    return *nwritten == n;
}

int FlushFileBuffers(intptr_t h) { return get(h) != NULL; }
int SetupComm(intptr_t h, uint32_t in, uint32_t out) { return get(h) != NULL; }
int GetCommState(intptr_t h, void *dcb) { return get(h) != NULL; }
int SetCommState(intptr_t h, void *dcb) { return get(h) != NULL; }

int SetCommTimeouts(intptr_t h, const uint32_t *t)
{
    pthread_mutex_lock(&g_lock);
    Reader *r = get(h);
    if (r)
    {
        r->rdMult = t[1];
        r->rdConst = t[2];
    }
    pthread_mutex_unlock(&g_lock);
    return r != NULL;
}

int PurgeComm(intptr_t h, uint32_t flags)
{
    pthread_mutex_lock(&g_lock);
    Reader *r = get(h);
    if (r)
        r->outLen = 0;
    pthread_mutex_unlock(&g_lock);
    return r != NULL;
}

/* ---- setupapi.dll: one reader is listed ---- */

void HidD_GetHidGuid(uint8_t *guid) { memcpy(guid, "\xb2\x55\x1e\x4d\x6f\xf1\xcf\x11\x88\xcb\x00\x11\x11\x00\x00\x30", 16); }
intptr_t SetupDiGetClassDevsA(void *guid, const char *e, intptr_t wnd, uint32_t flags) { return 1; }
int SetupDiEnumDeviceInterfaces(intptr_t set, int info, void *guid, uint32_t index, void *data) { return index == 0; }
int SetupDiDestroyDeviceInfoList(intptr_t set) { return 1; }

int SetupDiGetDeviceInterfaceDetailA(intptr_t set, void *data, uint8_t *detail, uint32_t size, uint32_t *needed, void *info)
{
    if (!detail)
    {
        *needed = 4 + sizeof(HID_PATH);
        return 0;
    }
    if (*(uint32_t *)detail != (sizeof(void *) == 8 ? 8 : 5))   /* the fixed header size */
        return 0;
    memcpy(detail + 4, HID_PATH, sizeof(HID_PATH));
    return 1;
}

/* ---- hid.dll: 65-byte feature reports, byte 0 the report id ---- */

int HidD_GetPreparsedData(intptr_t h, intptr_t *pp)
{
    *pp = h;
    return get(h) != NULL;
}

int HidD_FreePreparsedData(intptr_t *pp) { return 1; }

int HidP_GetCaps(intptr_t pp, uint16_t *caps)
{
    memset(caps, 0, 64);
    caps[4] = 65;
    return 0x00110000;
}

int HidD_GetAttributes(intptr_t h, uint16_t *attr)
{
    attr[2] = 0x2008;
    attr[3] = 0xf0fa;
    attr[4] = 0x0100;
    return get(h) != NULL;
}

int HidD_SetFeature(intptr_t h, const uint8_t *buf, uint32_t n)
{
    pthread_mutex_lock(&g_lock);
    Reader *r = get(h);
    const uint8_t *p = buf + 1;
    int ok = r && r->hid && n >= 6 && 5 + p[3] <= (int)n - 1 && crc8(0xff, p, 4 + p[3]) == p[4 + p[3]];
    if (ok)
        on_packet(r, p);
    pthread_mutex_unlock(&g_lock);
    return ok;
}

int HidD_GetFeature(intptr_t h, uint8_t *buf, uint32_t n)
{
    pthread_mutex_lock(&g_lock);
    Reader *r = get(h);
    int ok = r && r->hid && n >= 65;
    if (ok && r->outLen >= 64)
        take(r, buf + 1, 64);
    else if (ok)
    {
        /* nothing ready: an empty data packet with the last frame id */
        uint8_t *p = buf + 1;
        memset(p, 0, 64);
        p[0] = 0x20;
        p[1] = r->rspOpt & 0xc0;
        p[4] = crc8(0xff, p, 4);
    }
    pthread_mutex_unlock(&g_lock);
    return ok;
}

int HidD_FlushQueue(intptr_t h)
{
    return PurgeComm(h, 0);
}
