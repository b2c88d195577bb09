/*
 * Stand-in for the cloud camera vendor's native OpenSDK (OpenNetStream.dll), built for tests and
 * runs without the vendor's library. It keeps the addresses and app key given to OpenSDK_InitLib,
 * the access token set with OpenSDK_SetAccessToken and the sessions it hands out; it talks to no
 * cloud. Only the calls the program makes exist.
 */
#include <stdio.h>
#include <string.h>

static char auth_addr[256], platform_addr[256], app_key[128], access_token[256];
static int initialised, sessions;

int OpenSDK_InitLib(const char *auth, const char *platform, const char *appId)
{
    if (auth == NULL || platform == NULL || appId == NULL || appId[0] == 0) return -1;
    snprintf(auth_addr, sizeof auth_addr, "%s", auth);
    snprintf(platform_addr, sizeof platform_addr, "%s", platform);
    snprintf(app_key, sizeof app_key, "%s", appId);
    initialised = 1;
    return 0;
}

int OpenSDK_FiniLib(void)
{
    initialised = 0;
    return 0;
}

int OpenSDK_Logout(void)
{
    access_token[0] = 0;
    return 0;
}

/* Sessions carry a data callback; playing sends a header and one block of stream data to it,
 * and a playback also sends the end of the data. */
typedef void (*data_cb)(int type, const void *data, int len, const char *user);
#define MAX_SESSIONS 64
static char session_ids[MAX_SESSIONS][32];
static data_cb session_cbs[MAX_SESSIONS];
static char session_users[MAX_SESSIONS][64];

int OpenSDK_SetAccessToken(const char *token)
{
    if (!initialised || token == NULL || token[0] == 0) return -1;
    snprintf(access_token, sizeof access_token, "%s", token);
    return 0;
}

int OpenSDK_AllocSessionEx(void *handler, void *user, char **session, int *len)
{
    (void)handler; (void)user;
    if (!initialised || access_token[0] == 0 || sessions >= MAX_SESSIONS) return -1;
    snprintf(session_ids[sessions], sizeof session_ids[sessions], "stub-session-%d", sessions + 1);
    *session = session_ids[sessions];
    *len = (int)strlen(session_ids[sessions]);
    sessions++;
    return 0;
}

static int find_session(const char *sid)
{
    int i;
    for (i = 0; sid != NULL && i < sessions; i++)
        if (strcmp(sid, session_ids[i]) == 0) return i;
    return -1;
}

int OpenSDK_SetDataCallBack(const char *sid, data_cb cb, const char *user)
{
    int i = find_session(sid);
    if (i < 0) return -1;
    session_cbs[i] = cb;
    snprintf(session_users[i], sizeof session_users[i], "%s", user);
    return 0;
}

static int play(const char *sid, const char *serial, int end)
{
    static const char head[] = "ONS-STUB-HEAD", data[] = "ONS-STUB-VIDEO";
    int i = find_session(sid);
    if (i < 0 || serial == NULL || serial[0] == 0 || session_cbs[i] == NULL) return -1;
    session_cbs[i](0, head, (int)sizeof head - 1, session_users[i]);
    session_cbs[i](1, data, (int)sizeof data - 1, session_users[i]);
    if (end) session_cbs[i](2, NULL, 0, session_users[i]);
    return 0;
}

int OpenSDK_StartRealPlayEx(const char *sid, void *wnd, const char *serial, int channel, const char *safeKey)
{
    (void)wnd; (void)safeKey;
    return channel < 1 ? -1 : play(sid, serial, 0);
}

int OpenSDK_StopRealPlay(const char *sid, unsigned int msg) { (void)msg; return find_session(sid) < 0 ? -1 : 0; }

int OpenSDK_StartPlayBack(const char *sid, void *wnd, const char *serial, const char *token, const char *safeKey,
                          const char *start, const char *stop, const char *appKey, unsigned int msg)
{
    (void)wnd; (void)safeKey; (void)start; (void)stop; (void)appKey; (void)msg;
    if (token == NULL || strcmp(token, access_token) != 0) return -1;
    return play(sid, serial, 1);
}

int OpenSDK_StopPlayBack(const char *sid, unsigned int msg) { (void)msg; return find_session(sid) < 0 ? -1 : 0; }
