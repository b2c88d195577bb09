/*
 * Stand-in for the recorder vendor's native XO SDK (britelio\AdproXOaSDK.dll), built for tests and
 * runs without the device. It holds one simulated recorder: its address, control port, user,
 * password and its cameras, alarm inputs, relays and disks. The test or run sets it up with
 * StubXO_SetDevice, or with XOSDK_STUB_DEVICE="address,port,user,password,cams,inputs,relays,disks".
 * The info page is a 4096-byte array indexed by page bit; StubXO_SetPageBit and ArmDisarm change
 * it and call the page callback of every connected instance. Only the calls the program makes exist.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <pthread.h>
#include <unistd.h>

#define MAX_INST 512
#define PAGE_LEN 4096
#define NAME_LEN 21
#define ARM_PAGE_BIT 8

typedef void (*page_cb)(unsigned char inst, unsigned char page, unsigned int bit, unsigned char status, unsigned int user);
typedef void (*finished_cb)(unsigned int inst, unsigned int user);

static char dev_ip[64], dev_user[64], dev_pass[64];
static unsigned int dev_port;
static int dev_cams, dev_inputs, dev_relays, dev_disks, dev_loaded;
static unsigned int failed_disks; /* bit n set: disk n is not active */
static unsigned char page[PAGE_LEN];

static int connected[MAX_INST];
static page_cb page_cbs[MAX_INST];
static unsigned int page_users[MAX_INST];
static finished_cb finished_cbs[MAX_INST];
static unsigned int finished_users[MAX_INST];
static char folders[MAX_INST][260];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

void StubXO_SetDevice(const char *ip, unsigned int port, const char *user, const char *pass,
                      int cams, int inputs, int relays, int disks)
{
    snprintf(dev_ip, sizeof dev_ip, "%s", ip);
    snprintf(dev_user, sizeof dev_user, "%s", user);
    snprintf(dev_pass, sizeof dev_pass, "%s", pass);
    dev_port = port;
    dev_cams = cams; dev_inputs = inputs; dev_relays = relays; dev_disks = disks;
    failed_disks = 0;
    memset(page, 0, sizeof page);
    dev_loaded = 1;
}

static void load_device(void)
{
    const char *env = getenv("XOSDK_STUB_DEVICE");
    char ip[64], user[64], pass[64];
    unsigned int port;
    int cams, inputs, relays, disks;
    if (dev_loaded || env == NULL) return;
    if (sscanf(env, "%63[^,],%u,%63[^,],%63[^,],%d,%d,%d,%d", ip, &port, user, pass, &cams, &inputs, &relays, &disks) == 8)
        StubXO_SetDevice(ip, port, user, pass, cams, inputs, relays, disks);
}

static int valid(unsigned char inst) { return connected[inst]; }

/* Sets one info-page bit and tells every connected instance. */
void StubXO_SetPageBit(unsigned int bit, unsigned char status)
{
    int i;
    if (bit >= PAGE_LEN) return;
    page[bit] = status;
    for (i = 0; i < MAX_INST; i++)
        if (connected[i] && page_cbs[i]) page_cbs[i]((unsigned char)i, 0, bit, status, page_users[i]);
}

/* Marks disk n as failed (1) or active (0). */
void StubXO_SetDiskFailed(int disk, int failed)
{
    if (failed) failed_disks |= 1u << disk; else failed_disks &= ~(1u << disk);
}

static int login(unsigned char inst, const char *ip, unsigned int port, const char *user, const char *pass)
{
    load_device();
    if (!dev_loaded || strcmp(ip, dev_ip) != 0 || port != dev_port) return -1;
    if (strcmp(user, dev_user) != 0 || strcmp(pass, dev_pass) != 0) return -18;
    pthread_mutex_lock(&lock);
    connected[inst] = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

int ControlConnectByUserName(unsigned char inst, const char *ip, unsigned int port, const char *user, const char *pass)
{
    return login(inst, ip, port, user, pass);
}

int ControlConnectExt(unsigned char inst, const char *ip, unsigned int port, unsigned char user, const char *pass)
{
    char name[8];
    snprintf(name, sizeof name, "%u", user);
    return login(inst, ip, port, name, pass);
}

int ControlDisconnect(unsigned char inst)
{
    if (!valid(inst)) return -1;
    connected[inst] = 0; page_cbs[inst] = NULL;
    return 0;
}

int SetControlTimeOut(unsigned char inst, unsigned int timeout) { (void)timeout; return valid(inst) ? 0 : -1; }

int SetPageCallBack(unsigned char inst, page_cb cb, unsigned int user)
{
    if (!valid(inst)) return -1;
    page_cbs[inst] = cb; page_users[inst] = user;
    return 0;
}

int ArmDisarm(unsigned char inst, int arm)
{
    if (!valid(inst)) return -1;
    if (arm) page[1] |= 0x80; else page[1] &= 0x7F;
    StubXO_SetPageBit(ARM_PAGE_BIT, arm ? 1 : 0);
    return 0;
}

int GetPageStatus(unsigned char inst, unsigned char pg, unsigned char *buf, unsigned int len, unsigned int from, unsigned int to)
{
    unsigned int i;
    if (!valid(inst) || pg != 0) return -1;
    for (i = from; i <= to && i < len && i < PAGE_LEN; i++) buf[i] = page[i];
    return 0;
}

/* SCamNameExt: 21 name bytes, padding to 24, then a 4-byte BOOL. */
int GetCamNamesExt(unsigned char inst, unsigned char *buf, unsigned int *count)
{
    int i;
    if (!valid(inst)) return -1;
    if (buf == NULL) { *count = (unsigned int)dev_cams; return 0; }
    for (i = 0; i < dev_cams && (unsigned int)i < *count; i++) {
        unsigned char *rec = buf + i * 28;
        int enabled = 1;
        memset(rec, 0, 28);
        snprintf((char *)rec, NAME_LEN, "Camera %d", i + 1);
        memcpy(rec + 24, &enabled, 4);
    }
    return 0;
}

int GetInputNameAndID(unsigned char inst, void *buf, unsigned int *count, unsigned int from, unsigned int to)
{
    (void)buf; (void)from; (void)to;
    if (!valid(inst)) return -1;
    *count = (unsigned int)dev_inputs;
    return 0;
}

int GetOutputNameAndIDAndManualSetAndCamMasks(unsigned char inst, void *buf, unsigned int *count, unsigned int from, unsigned int to)
{
    (void)buf; (void)from; (void)to;
    if (!valid(inst)) return -1;
    *count = (unsigned int)dev_relays;
    return 0;
}

static void reply_for(const char *cmd, char *out, size_t len)
{
    if (strcmp(cmd, "TA,DISK") == 0) {
        int i;
        size_t used = (size_t)snprintf(out, len, "|disks=%d|", dev_disks);
        for (i = 0; i < dev_disks && used < len; i++)
            used += (size_t)snprintf(out + used, len - used, "disk%d=%s|", i, (failed_disks >> i) & 1u ? "FAIL" : "ACTIVE");
    } else if (strcmp(cmd, "ST") == 0) {
        time_t now = time(NULL);
        struct tm t;
        localtime_r(&now, &t);
        snprintf(out, len, "%d,%d,%d,%d,%d,%d", t.tm_year + 1900, t.tm_mon + 1, t.tm_mday, t.tm_hour, t.tm_min, t.tm_sec);
    } else {
        out[0] = 0;
    }
}

int ExecuteCommand(unsigned char inst, const char *cmd, unsigned int cmdLen, char *reply, unsigned int *replyLen)
{
    char text[1024];
    (void)cmdLen;
    if (!valid(inst)) return -1;
    reply_for(cmd, text, sizeof text);
    if (reply == NULL) { *replyLen = (unsigned int)strlen(text) + 1; return 0; }
    snprintf(reply, *replyLen, "%s", text);
    return 0;
}

typedef struct { unsigned char year, month, day, hour, min, sec; } search_time;
/* XOSDKCS.SSearchCrit, 24 bytes, passed by value. */
typedef struct { long long cam_mask; unsigned short event1, event2, event3, event4; int locked_only; } search_crit;

/* One clip covers everything recorded so far, so a search that ends before now finds it. */
int VideoSearch(unsigned char inst, search_time from, search_time to, search_crit crit, void *results, unsigned int *count)
{
    struct tm t = {0};
    (void)from; (void)crit; (void)results;
    if (!valid(inst)) return -1;
    t.tm_year = to.year + 100; t.tm_mon = to.month - 1; t.tm_mday = to.day;
    t.tm_hour = to.hour; t.tm_min = to.min; t.tm_sec = to.sec; t.tm_isdst = -1;
    *count = mktime(&t) <= time(NULL) ? 1 : 0;
    return 0;
}

int SetDownloadFolder(unsigned char inst, const char *folder)
{
    snprintf(folders[inst], sizeof folders[inst], "%s", folder);
    return 0;
}

int SetDownloadFinishedCallBack(unsigned char inst, finished_cb cb, unsigned int user)
{
    finished_cbs[inst] = cb; finished_users[inst] = user;
    return 0;
}

static void write_file(const char *folder, const char *file)
{
    char path[600];
    FILE *f;
    if (folder[0]) snprintf(path, sizeof path, "%s/%s", folder, file); else snprintf(path, sizeof path, "%s", file);
    f = fopen(path, "wb");
    if (f) { fputs("XO-STUB-VIDEO", f); fclose(f); }
}

static void *finish_later(void *arg)
{
    unsigned int inst = (unsigned int)(size_t)arg;
    usleep(200000);
    if (finished_cbs[inst]) finished_cbs[inst](inst, finished_users[inst]);
    return NULL;
}

int StartSequenceDownloadExt(unsigned char inst, unsigned char ch, const char *ip, unsigned int rtsp, unsigned char user,
                             const char *pass, const char *file, unsigned char y, unsigned char mo, unsigned char d,
                             unsigned char fh, unsigned char fm, unsigned char fs, unsigned char th, unsigned char tm, unsigned char ts)
{
    pthread_t th_id;
    (void)rtsp; (void)y; (void)mo; (void)d; (void)fh; (void)fm; (void)fs; (void)th; (void)tm; (void)ts;
    if (strcmp(ip, dev_ip) != 0 || user != (unsigned char)atoi(dev_user) || strcmp(pass, dev_pass) != 0 || ch >= dev_cams) return -1;
    write_file(folders[inst], file);
    finished_cbs[inst] = NULL;
    if (pthread_create(&th_id, NULL, finish_later, (void *)(size_t)inst) == 0) pthread_detach(th_id);
    return 0;
}

int StopDownload(unsigned char inst) { (void)inst; return 0; }

int SetStreamChannel(unsigned char inst, unsigned char ch, int follow)
{
    (void)follow;
    return valid(inst) && ch < dev_cams ? 0 : -1;
}

int DecodeVideoStreamExt(unsigned char inst, unsigned char ch, const char *ip, unsigned int rtsp, unsigned char user, const char *pass, unsigned char mode)
{
    (void)inst; (void)rtsp; (void)user; (void)mode;
    return strcmp(ip, dev_ip) == 0 && strcmp(pass, dev_pass) == 0 && ch < dev_cams ? 0 : -1;
}

int StartRecording(unsigned char inst, const char *path) { (void)inst; write_file("", path); return 0; }
int StopRecording(unsigned char inst) { (void)inst; return 0; }
int StopVideoStreamDecode(unsigned char inst) { (void)inst; return 0; }

int ShutdownSDK(void)
{
    memset(connected, 0, sizeof connected);
    return 0;
}
