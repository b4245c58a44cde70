/*
 * Stand-in for the vendor's hand IK library (libaga_hand), which is not in the repository.
 * It exports every entry point src/Service/HandSDK/AgaHandNative.cs declares, on a fixed
 * 18-link hand skeleton instead of a URDF:
 *  - Update: the sensor quaternions (wxyz; axis profile 11 = THUMB..PINKY, BACK, THUMB..PINKY
 *    distal; base profile 6 = THUMB..PINKY, BACK) give the wrist rotation (BACK) and each
 *    finger's link rotations relative to it; forward kinematics gives world transforms
 *    (x,y,z,qw,qx,qy,qz, Z-up, metres), joint scalars (7 root slots, then each link's flexion
 *    about its X axis) and per-sensor fit errors.
 *  - Calibration: Flat -> Fist -> four pinches -> Done. Capture collects frames (progress
 *    0..100), then a short processing phase checks the mean pose (Flat: back level; Fist:
 *    fingers curled; Pinch: thumb and that finger bent) and advances or fails with a reason.
 *    The Flat capture becomes the sensor mounting reference applied while calibration is
 *    enabled. The captures are written to and read back from JSON.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define NLINK 18
#define NQ (7 + NLINK - 1)
#define MAXS 11
#define NSTEP 8 /* Idle, Flat, Fist, PinchIndex, PinchMiddle, PinchRing, PinchPinky, Done */
#define CAPTURE_FRAMES 100
#define PROCESS_SEC 0.15
#define STALL_SEC 2.0
#define DEG (3.14159265f / 180.f)

enum { PH_IDLE, PH_READY, PH_CAPTURING, PH_PROCESSING, PH_FAILED, PH_DONE };
enum { R_NONE, R_FLAT_NOT_LEVEL, R_FIST_NOT_CURLED, R_PINCH_NO_CONTACT, R_POSE_DRIFTED, R_WORKER_FAILED, R_CAPTURE_STALLED };

typedef struct { float w, x, y, z; } quat;

static const char *LINK[NLINK] = {
    "wrist", "thumb_cmc0", "thumb_cmc1", "thumb_mcp", "thumb_ip",
    "index_mcp", "index_pip", "index_dip", "middle_mcp", "middle_pip", "middle_dip",
    "ring_mcp", "ring_pip", "ring_dip", "pinky_cmc", "pinky_mcp", "pinky_pip", "pinky_dip"};
static const int PARENT[NLINK] = {-1, 0, 1, 2, 3, 0, 5, 6, 0, 8, 9, 0, 11, 12, 0, 14, 15, 16};
/* Right-hand offsets from the parent link (the left hand mirrors x). */
static const float OFFSET[NLINK][3] = {
    {0, 0, 0}, {-.020f, .015f, -.010f}, {-.010f, .010f, 0}, {-.010f, .035f, 0}, {0, .032f, 0},
    {-.022f, .085f, 0}, {0, .040f, 0}, {0, .024f, 0}, {-.002f, .088f, 0}, {0, .045f, 0}, {0, .027f, 0},
    {.017f, .082f, 0}, {0, .041f, 0}, {0, .025f, 0}, {.025f, .030f, 0}, {.008f, .045f, 0}, {0, .032f, 0}, {0, .020f, 0}};
/* Per finger (THUMB..PINKY): the three links the sensors drive (thumb_cmc0 and pinky_cmc stay fixed). */
static const int CHAIN[5][3] = {{2, 3, 4}, {5, 6, 7}, {8, 9, 10}, {11, 12, 13}, {15, 16, 17}};
static const char *STEP_KEY[NSTEP] = {0, "flat", "fist", "pinch_index", "pinch_middle", "pinch_ring", "pinch_pinky", 0};
#define BACK 5

typedef struct {
    int left, axis, nsens, ik_steps, calib_on;
    char profile[32], names[NQ][32], lnames[NLINK][32], snames[MAXS][32];
    quat raw[MAXS], local[NLINK], world[NLINK];
    float pos[NLINK][3], err[MAXS], q[NQ];
    int has_frame;
    /* calibration */
    int step, phase, reason, capturing, nframes, resume_phase;
    quat acc[MAXS], first[MAXS];
    double t_frame, t_proc;
    int has_step[NSTEP], has_ref;
    quat capt[NSTEP][MAXS], ref[MAXS];
    char *json;
} aga;

static char g_err[256];

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec * 1e-9; }
static quat qmul(quat a, quat b) {
    return (quat){a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z, a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                  a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x, a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w};
}
static quat qconj(quat a) { return (quat){a.w, -a.x, -a.y, -a.z}; }
static float qdot(quat a, quat b) { return a.w * b.w + a.x * b.x + a.y * b.y + a.z * b.z; }
static quat qnorm(quat a) {
    float n = sqrtf(qdot(a, a));
    return n > 0 ? (quat){a.w / n, a.x / n, a.y / n, a.z / n} : (quat){1, 0, 0, 0};
}
static float qangle(quat a) { float w = fabsf(a.w); return 2.f * acosf(w > 1.f ? 1.f : w); }
/* The rotation a scaled by t (slerp from identity). */
static quat qpow(quat a, float t) {
    if (a.w < 0) a = (quat){-a.w, -a.x, -a.y, -a.z};
    float s = sqrtf(a.x * a.x + a.y * a.y + a.z * a.z);
    if (s < 1e-7f) return (quat){1, 0, 0, 0};
    float h = atan2f(s, a.w) * t, k = sinf(h) / s;
    return (quat){cosf(h), a.x * k, a.y * k, a.z * k};
}
static void qrot(quat a, const float v[3], float out[3]) {
    quat r = qmul(qmul(a, (quat){0, v[0], v[1], v[2]}), qconj(a));
    out[0] = r.x; out[1] = r.y; out[2] = r.z;
}

/* Sensor reading with the Flat mounting reference removed while calibration applies. */
static quat corrected(const aga *h, const quat *raw, int i) {
    return h->calib_on && h->has_ref ? qnorm(qmul(raw[i], qconj(h->ref[i]))) : raw[i];
}
/* Bend of a finger's outermost sensor relative to the back sensor, in radians. */
static float curl(const aga *h, const quat *raw, int f) {
    int s = h->axis ? 6 + f : f;
    quat ref[MAXS];
    for (int i = 0; i < h->nsens; i++) ref[i] = h->has_ref ? qnorm(qmul(raw[i], qconj(h->ref[i]))) : raw[i];
    return qangle(qmul(qconj(ref[BACK]), ref[s]));
}

static void solve(aga *h) {
    quat c[MAXS];
    for (int i = 0; i < h->nsens; i++) c[i] = corrected(h, h->raw, i);
    for (int i = 0; i < NLINK; i++) h->local[i] = (quat){1, 0, 0, 0};
    h->local[0] = c[BACK];
    for (int f = 0; f < 5; f++) {
        quat r1 = qmul(qconj(c[BACK]), c[f]);
        if (h->axis) {
            quat half = qpow(qmul(qconj(qmul(c[BACK], r1)), c[6 + f]), .5f);
            h->local[CHAIN[f][0]] = r1;
            h->local[CHAIN[f][1]] = h->local[CHAIN[f][2]] = half;
        } else {
            h->local[CHAIN[f][0]] = h->local[CHAIN[f][1]] = h->local[CHAIN[f][2]] = qpow(r1, 1.f / 3.f);
        }
    }
    for (int i = 0; i < NLINK; i++) {
        int p = PARENT[i];
        float off[3] = {h->left ? -OFFSET[i][0] : OFFSET[i][0], OFFSET[i][1], OFFSET[i][2]}, d[3];
        if (p < 0) { h->world[i] = h->local[i]; h->pos[i][0] = h->pos[i][1] = h->pos[i][2] = 0; continue; }
        h->world[i] = qnorm(qmul(h->world[p], h->local[i]));
        qrot(h->world[p], off, d);
        for (int k = 0; k < 3; k++) h->pos[i][k] = h->pos[p][k] + d[k];
    }
    /* Fit error: each sensor against the link it is attached to. */
    for (int i = 0; i < h->nsens; i++) {
        int link = i == BACK ? 0 : i > BACK ? CHAIN[i - 6][2] : CHAIN[i][h->axis ? 0 : 2];
        h->err[i] = qangle(qmul(qconj(h->world[link]), c[i]));
    }
    memset(h->q, 0, sizeof h->q);
    h->q[3] = h->world[0].w; h->q[4] = h->world[0].x; h->q[5] = h->world[0].y; h->q[6] = h->world[0].z;
    for (int i = 1; i < NLINK; i++) {
        quat l = h->local[i].w < 0 ? (quat){-h->local[i].w, -h->local[i].x, -h->local[i].y, -h->local[i].z} : h->local[i];
        h->q[6 + i] = 2.f * atan2f(l.x, l.w);
    }
}

static int pose_ok(aga *h, int step, const quat *m) {
    if (step == 1) { /* back level: its up axis within 30 degrees of world up */
        float up[3] = {0, 0, 1}, r[3];
        qrot(m[BACK], up, r);
        return r[2] >= cosf(30 * DEG) ? R_NONE : R_FLAT_NOT_LEVEL;
    }
    if (step == 2) {
        for (int f = 1; f < 5; f++) if (curl(h, m, f) < 60 * DEG) return R_FIST_NOT_CURLED;
        return R_NONE;
    }
    return curl(h, m, 0) >= 20 * DEG && curl(h, m, step - 2) >= 30 * DEG ? R_NONE : R_PINCH_NO_CONTACT;
}

/* Advances time-driven calibration state: stalled captures and finished processing. */
static void tick(aga *h) {
    double t = now();
    if (h->phase == PH_CAPTURING && h->capturing && t - h->t_frame > STALL_SEC) {
        h->capturing = 0; h->phase = PH_FAILED; h->reason = R_CAPTURE_STALLED;
    }
    if (h->phase != PH_PROCESSING || t - h->t_proc < PROCESS_SEC) return;
    if (h->resume_phase >= 0) { /* re-anchor: the last frame becomes the Flat reference */
        memcpy(h->ref, h->raw, sizeof h->ref); h->has_ref = 1;
        h->phase = h->resume_phase; h->resume_phase = -1;
        return;
    }
    quat m[MAXS];
    for (int i = 0; i < h->nsens; i++) m[i] = qnorm(h->acc[i]);
    h->reason = pose_ok(h, h->step, m);
    if (h->reason != R_NONE) { h->phase = PH_FAILED; return; }
    memcpy(h->capt[h->step], m, sizeof m);
    h->has_step[h->step] = 1;
    if (h->step == 1) { memcpy(h->ref, m, sizeof m); h->has_ref = 1; }
    h->step++;
    h->phase = h->step == 7 ? PH_DONE : PH_READY;
}

void *AGA_Create(int hand_type, const char *profile, const char *urdf_dir, int axis) {
    (void)urdf_dir; /* the stand-in has its skeleton built in */
    if (hand_type != 1 && hand_type != 2) { snprintf(g_err, sizeof g_err, "bad hand_type %d", hand_type); return NULL; }
    if (!profile || (strcmp(profile, "base") && strcmp(profile, "base_axis"))) {
        snprintf(g_err, sizeof g_err, "unknown profile '%s'", profile ? profile : "(null)"); return NULL;
    }
    aga *h = calloc(1, sizeof *h);
    const char *s = hand_type == 1 ? "left" : "right";
    h->left = hand_type == 1; h->axis = axis != 0; h->nsens = h->axis ? 11 : 6;
    h->ik_steps = 8; /* kept for the caller; the stand-in's solve is direct */
    h->calib_on = 1; h->resume_phase = -1;
    snprintf(h->profile, sizeof h->profile, "%s", profile);
    const char *root[7] = {"root_x", "root_y", "root_z", "root_qw", "root_qx", "root_qy", "root_qz"};
    for (int i = 0; i < 7; i++) snprintf(h->names[i], 32, "%s", root[i]);
    for (int i = 0; i < NLINK; i++) snprintf(h->lnames[i], 32, "%s_%s", s, LINK[i]);
    for (int i = 1; i < NLINK; i++) memcpy(h->names[6 + i], h->lnames[i], 32);
    for (int i = 0; i < h->nsens; i++) {
        int link = i == BACK ? 0 : i > BACK ? CHAIN[i - 6][2] : CHAIN[i][h->axis ? 0 : 2];
        memcpy(h->snames[i], h->lnames[link], 32);
    }
    for (int i = 0; i < MAXS; i++) h->raw[i] = (quat){1, 0, 0, 0};
    solve(h);
    return h;
}

void *AGA_CreateFromXml(int hand_type, const char *urdf_xml, int axis) {
    (void)hand_type; (void)urdf_xml; (void)axis;
    snprintf(g_err, sizeof g_err, "URDF XML is not supported by the stand-in (fixed skeleton)");
    return NULL;
}

void AGA_Destroy(void *p) { if (p) { free(((aga *)p)->json); free(p); } }

int AGA_Update(void *p, const float *raw, float *out_ik_loss) {
    aga *h = p;
    *out_ik_loss = NAN;
    quat in[MAXS];
    for (int i = 0; i < h->nsens; i++) {
        quat a = {raw[4 * i], raw[4 * i + 1], raw[4 * i + 2], raw[4 * i + 3]};
        float n = qdot(a, a);
        if (!(n > 1e-6f) || isinf(n)) { snprintf(g_err, sizeof g_err, "sensor %d: invalid quaternion", i); return 1; }
        in[i] = qnorm(a);
    }
    memcpy(h->raw, in, sizeof in);
    h->has_frame = 1;
    solve(h);
    float loss = 0;
    for (int i = 0; i < h->nsens; i++) loss += h->err[i];
    *out_ik_loss = loss / h->nsens;

    if (h->phase == PH_CAPTURING && h->capturing) {
        h->t_frame = now();
        for (int i = 0; i < h->nsens; i++) {
            if (h->nframes == 0) { h->first[i] = in[i]; h->acc[i] = (quat){0, 0, 0, 0}; }
            else if (qangle(qmul(qconj(h->first[i]), in[i])) > 30 * DEG) {
                h->capturing = 0; h->phase = PH_FAILED; h->reason = R_POSE_DRIFTED;
                return 0;
            }
            quat a = qdot(in[i], h->first[i]) < 0 ? (quat){-in[i].w, -in[i].x, -in[i].y, -in[i].z} : in[i];
            h->acc[i].w += a.w; h->acc[i].x += a.x; h->acc[i].y += a.y; h->acc[i].z += a.z;
        }
        if (++h->nframes >= CAPTURE_FRAMES) { h->capturing = 0; h->phase = PH_PROCESSING; h->t_proc = now(); }
    }
    tick(h);
    return 0;
}

int AGA_GetThetaCount(void *p) { (void)p; return NLINK * 3; }
int AGA_GetQCount(void *p) { (void)p; return NQ; }
int AGA_GetOutputCount(void *p) { (void)p; return NLINK; }
int AGA_GetSensorCount(void *p) { return ((aga *)p)->nsens; }
const char *AGA_GetProfileName(void *p) { return ((aga *)p)->profile; }
const char *AGA_GetJointName(void *p, int i) { return i >= 0 && i < NQ ? ((aga *)p)->names[i] : NULL; }
const char *AGA_GetSensorLinkName(void *p, int i) { aga *h = p; return i >= 0 && i < h->nsens ? h->snames[i] : NULL; }
const char *AGA_GetOutputLinkName(void *p, int i) { return i >= 0 && i < NLINK ? ((aga *)p)->lnames[i] : NULL; }

void AGA_GetTheta(void *p, float *out) { /* rotation vector of each link's local rotation */
    aga *h = p;
    for (int i = 0; i < NLINK; i++) {
        quat l = h->local[i].w < 0 ? (quat){-h->local[i].w, -h->local[i].x, -h->local[i].y, -h->local[i].z} : h->local[i];
        float s = sqrtf(l.x * l.x + l.y * l.y + l.z * l.z), k = s > 1e-7f ? 2.f * atan2f(s, l.w) / s : 2.f;
        out[3 * i] = l.x * k; out[3 * i + 1] = l.y * k; out[3 * i + 2] = l.z * k;
    }
}
void AGA_GetOutputQuats(void *p, float *out) {
    aga *h = p;
    for (int i = 0; i < NLINK; i++) { quat l = h->local[i]; out[4 * i] = l.w; out[4 * i + 1] = l.x; out[4 * i + 2] = l.y; out[4 * i + 3] = l.z; }
}
void AGA_GetOutputWorldTransforms(void *p, float *out) {
    aga *h = p;
    for (int i = 0; i < NLINK; i++) {
        float *o = out + 7 * i;
        o[0] = h->pos[i][0]; o[1] = h->pos[i][1]; o[2] = h->pos[i][2];
        o[3] = h->world[i].w; o[4] = h->world[i].x; o[5] = h->world[i].y; o[6] = h->world[i].z;
    }
}
void AGA_GetJointAngles(void *p, float *out) { memcpy(out, ((aga *)p)->q, sizeof(float) * NQ); }
void AGA_GetFingerErrors(void *p, float *out) { aga *h = p; memcpy(out, h->err, sizeof(float) * h->nsens); }

int AGA_CalibGoToStep(void *p, int step) {
    aga *h = p;
    if (step < 0 || step >= NSTEP) { snprintf(g_err, sizeof g_err, "bad calibration step %d", step); return 1; }
    h->step = step; h->capturing = 0; h->nframes = 0; h->reason = R_NONE; h->resume_phase = -1;
    h->phase = step == 0 ? PH_IDLE : step == 7 ? PH_DONE : PH_READY;
    return 0;
}
void AGA_CalibCapture(void *p, int on) {
    aga *h = p;
    if (on && h->step >= 1 && h->step <= 6 && h->phase != PH_PROCESSING) {
        h->capturing = 1; h->nframes = 0; h->reason = R_NONE; h->phase = PH_CAPTURING; h->t_frame = now();
    } else if (!on && h->capturing) {
        h->capturing = 0; h->phase = PH_READY;
    }
}
int AGA_CalibStep(void *p) { tick(p); return ((aga *)p)->step; }
int AGA_CalibPhase(void *p) { tick(p); return ((aga *)p)->phase; }
int AGA_CalibReason(void *p) { return ((aga *)p)->reason; }
int AGA_CalibProgress(void *p) {
    aga *h = p;
    tick(h);
    return h->phase == PH_CAPTURING ? h->nframes * 100 / CAPTURE_FRAMES : h->phase == PH_PROCESSING ? 100 : 0;
}
void AGA_CalibReanchor(void *p) {
    aga *h = p;
    if (!h->has_frame || h->phase == PH_CAPTURING || h->phase == PH_PROCESSING) return;
    h->resume_phase = h->phase; h->phase = PH_PROCESSING; h->t_proc = now();
}

/* {"profile":"base_axis","hand":"left","sensors":11,"flat":[w,x,y,z,...],"fist":[...],...} */
int AGA_GetCalibJson(void *p, char *buf, int len) {
    aga *h = p;
    if (!h->has_ref) return 0;
    {
        size_t cap = 128 + (size_t)NSTEP * (MAXS * 4 * 16 + 32);
        char *j = malloc(cap);
        int n = snprintf(j, cap, "{\"profile\":\"%s\",\"hand\":\"%s\",\"sensors\":%d", h->profile, h->left ? "left" : "right", h->nsens);
        for (int s = 1; s < 7; s++) {
            const quat *src = s == 1 ? h->ref : h->capt[s];
            if (s > 1 && !h->has_step[s]) continue;
            n += snprintf(j + n, cap - n, ",\"%s\":[", STEP_KEY[s]);
            for (int i = 0; i < h->nsens; i++)
                n += snprintf(j + n, cap - n, "%s%.6f,%.6f,%.6f,%.6f", i ? "," : "", src[i].w, src[i].x, src[i].y, src[i].z);
            n += snprintf(j + n, cap - n, "]");
        }
        snprintf(j + n, cap - n, "}");
        free(h->json);
        h->json = j;
    }
    int n = (int)strlen(h->json);
    if (!buf || len <= 0) return n;
    if (n > len - 1) n = len - 1;
    memcpy(buf, h->json, n);
    buf[n] = 0;
    return n;
}

static int read_quats(const char *json, const char *key, int nsens, quat *out) {
    char pat[40];
    snprintf(pat, sizeof pat, "\"%s\":[", key);
    const char *c = strstr(json, pat);
    if (!c) return 0;
    c += strlen(pat);
    float v[MAXS * 4];
    for (int i = 0; i < nsens * 4; i++) {
        char *end;
        v[i] = strtof(c, &end);
        if (end == c) return -1;
        c = end + (*end == ',');
    }
    if (*c != ']') return -1;
    for (int i = 0; i < nsens; i++) out[i] = (quat){v[4 * i], v[4 * i + 1], v[4 * i + 2], v[4 * i + 3]};
    return 1;
}

int AGA_LoadCalibJson(void *p, const char *json) {
    aga *h = p;
    const char *s = json ? strstr(json, "\"sensors\":") : NULL;
    if (!s || atoi(s + 10) != h->nsens) { snprintf(g_err, sizeof g_err, "calibration JSON is for another sensor count"); return 1; }
    quat ref[MAXS], capt[NSTEP][MAXS];
    int has[NSTEP] = {0};
    if (read_quats(json, "flat", h->nsens, ref) != 1) { snprintf(g_err, sizeof g_err, "calibration JSON has no valid flat pose"); return 1; }
    for (int st = 2; st < 7; st++) {
        has[st] = read_quats(json, STEP_KEY[st], h->nsens, capt[st]);
        if (has[st] < 0) { snprintf(g_err, sizeof g_err, "calibration JSON: bad %s pose", STEP_KEY[st]); return 1; }
    }
    memcpy(h->ref, ref, sizeof ref); h->has_ref = 1;
    memcpy(h->capt[1], ref, sizeof ref); h->has_step[1] = 1;
    for (int st = 2; st < 7; st++) { h->has_step[st] = has[st] == 1; if (has[st] == 1) memcpy(h->capt[st], capt[st], sizeof ref); }
    solve(h);
    return 0;
}

void AGA_SetCalibEnabled(void *p, int on) { aga *h = p; h->calib_on = on != 0; solve(h); }
void AGA_SetIkSteps(void *p, int n) { ((aga *)p)->ik_steps = n; }
const char *AGA_GetLastError(void) { return g_err; }
