/*
 * Stand-in for the Windows APIs that RawInput calls: user32's raw input, setupapi, CfgMgr32, hid
 * and kernel32's CreateFileW/CloseHandle. It is built into one shared object that the test and
 * example builds place beside their assemblies under each DLL name (hard links, so every name
 * shares one state). It is not Windows: its device nodes, input devices and their input come from
 * the caller through the stub_* exports (see Win32Stub.cs); each API answers from them as Windows
 * documents for the arguments RawInput passes, last errors going through errno.
 *
 * A stand-in HID report is: byte 0 the report ID (always 0), then the hat switch value (one byte,
 * only for a device with a hat), then one bit for each button of the device's usage range.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { GUID fmtid; uint32_t pid; } DEVPROPKEY;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_USER_BUFFER 1784

#define CR_SUCCESS 0x00
#define CR_INVALID_POINTER 0x03
#define CR_INVALID_DEVNODE 0x05
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define CR_NO_SUCH_VALUE 0x25

#define DEVPROP_TYPE_GUID 0x0D
#define DEVPROP_TYPE_STRING 0x12
#define DEVPROP_TYPE_STRING_LIST 0x2012

#define HIDP_STATUS_SUCCESS 0x00110000u
#define HIDP_STATUS_INVALID_PREPARSED_DATA 0xC0110001u
#define HIDP_STATUS_INVALID_REPORT_TYPE 0xC0110002u
#define HIDP_STATUS_INVALID_REPORT_LENGTH 0xC0110003u
#define HIDP_STATUS_USAGE_NOT_FOUND 0xC0110004u
#define HIDP_STATUS_BUFFER_TOO_SMALL 0xC0110007u
#define HIDP_STATUS_INCOMPATIBLE_REPORT_ID 0xC011000Au

#define RIM_TYPEMOUSE 0
#define RIM_TYPEKEYBOARD 1
#define RIM_TYPEHID 2
#define RID_INPUT 0x10000003u
#define RID_HEADER 0x10000005u
#define RIDI_DEVICENAME 0x20000007u
#define RIDI_DEVICEINFO 0x2000000Bu
#define RIDEV_REMOVE 0x001u
#define RIDEV_INPUTSINK 0x100u
#define DIGCF_DEVICEINTERFACE 0x10u
#define OPEN_EXISTING 3
#define INVALID_HANDLE_VALUE ((intptr_t)-1)

#define MAXNODE 64
#define MAXDEV 32
#define MAXINPUT 16
#define DEVICE_BASE 0x1000
#define INPUT_BASE 0x20000

typedef struct {
	int used;
	char id[200];
	int parent; /* DEVINST of the parent, 0 for none */
	GUID bus; /* all zero: no bus type property */
	char service[64], busDesc[128], friendly[128], desc[128];
	char hwids[512]; /* one per line */
} Node;

typedef struct {
	int used;
	int node; /* DEVINST */
	char path[256];
	GUID iface;
	uint32_t type;
	uint16_t page, usage, btnPage, btnMin, btnMax; /* btnMax < btnMin: no buttons */
	int hasHat;
	int32_t hatMin, hatMax;
} Device;

typedef struct { uint32_t magic; Device dev; } Preparsed;
typedef struct { uint32_t magic; int dev; } File;
#define PREPARSED_MAGIC 0x50524550u
#define FILE_MAGIC 0x454C4946u

static Node nodes[MAXNODE];
static Device devices[MAXDEV];
static struct { uint32_t seq; uint32_t size; uint8_t data[24 + 8 + 256]; } inputs[MAXINPUT];
static uint32_t inputSeq;

static int fail(int error) { errno = error; return 0; }

static int wideEq(const WCHAR* w, const char* s) {
	for (; *w && *s; w++, s++)
		if (*w > 127 || tolower(*w) != tolower((unsigned char)*s)) return 0;
	return *w == 0 && *s == 0;
}

static void widen(WCHAR* dst, const char* src) {
	while ((*dst++ = (unsigned char)*src++)) ;
}

static Node* nodeAt(uint32_t dn) {
	return dn >= 1 && dn <= MAXNODE && nodes[dn - 1].used ? &nodes[dn - 1] : 0;
}

static int findNode(const char* id) {
	for (int i = 0; i < MAXNODE; i++)
		if (nodes[i].used && strcasecmp(nodes[i].id, id) == 0) return i + 1;
	return 0;
}

static Device* deviceAt(intptr_t h) {
	intptr_t i = h - DEVICE_BASE;
	return i >= 0 && i < MAXDEV && devices[i].used ? &devices[i] : 0;
}

static int buttonCount(const Device* d) { return d->btnMax >= d->btnMin ? d->btnMax - d->btnMin + 1 : 0; }
static int reportLength(const Device* d) { return 1 + (d->hasHat ? 1 : 0) + (buttonCount(d) + 7) / 8; }

/* ---- stub_* exports: the caller's devices and input ---- */

void stub_reset(void) {
	memset(nodes, 0, sizeof nodes);
	memset(devices, 0, sizeof devices);
	memset(inputs, 0, sizeof inputs);
}

/* Adds a device node; a null string leaves its property out, and hardwareIds holds one per line. */
int stub_node(const char* id, const char* parentId, const GUID* bus, const char* service,
	const char* busDesc, const char* friendly, const char* desc, const char* hardwareIds) {
	for (int i = 0; i < MAXNODE; i++) {
		Node* n = &nodes[i];
		if (n->used) continue;
		memset(n, 0, sizeof *n);
		n->used = 1;
		strncpy(n->id, id, sizeof n->id - 1);
		n->parent = parentId ? findNode(parentId) : 0;
		if (bus) n->bus = *bus;
		if (service) strncpy(n->service, service, sizeof n->service - 1);
		if (busDesc) strncpy(n->busDesc, busDesc, sizeof n->busDesc - 1);
		if (friendly) strncpy(n->friendly, friendly, sizeof n->friendly - 1);
		if (desc) strncpy(n->desc, desc, sizeof n->desc - 1);
		if (hardwareIds) strncpy(n->hwids, hardwareIds, sizeof n->hwids - 1);
		return i + 1;
	}
	return 0;
}

/* Plugs an input device into a node; returns its raw input device handle. */
intptr_t stub_plug(const char* nodeId, const char* path, const GUID* iface, uint32_t type,
	uint16_t page, uint16_t usage, uint16_t btnPage, uint16_t btnMin, uint16_t btnMax,
	int hasHat, int32_t hatMin, int32_t hatMax) {
	for (int i = 0; i < MAXDEV; i++) {
		Device* d = &devices[i];
		if (d->used) continue;
		memset(d, 0, sizeof *d);
		d->used = 1;
		d->node = findNode(nodeId);
		strncpy(d->path, path, sizeof d->path - 1);
		d->iface = *iface;
		d->type = type;
		d->page = page; d->usage = usage;
		d->btnPage = btnPage; d->btnMin = btnMin; d->btnMax = btnMax;
		d->hasHat = hasHat; d->hatMin = hatMin; d->hatMax = hatMax;
		return DEVICE_BASE + i;
	}
	return 0;
}

void stub_unplug(intptr_t device) {
	Device* d = deviceAt(device);
	if (d) d->used = 0;
}

static intptr_t input(intptr_t device, uint32_t type, const void* data, uint32_t size) {
	uint32_t seq = ++inputSeq, slot = seq % MAXINPUT;
	inputs[slot].seq = seq;
	inputs[slot].size = 24 + size;
	uint8_t* p = inputs[slot].data;
	memset(p, 0, 24);
	memcpy(p, &type, 4); /* RAWINPUTHEADER: dwType, dwSize, hDevice, wParam */
	memcpy(p + 4, &inputs[slot].size, 4);
	memcpy(p + 8, &device, 8);
	memcpy(p + 24, data, size);
	return INPUT_BASE + seq;
}

intptr_t stub_keyboard(intptr_t device, uint16_t scanCode, uint16_t flags, uint16_t virtualKey) {
	/* RAWKEYBOARD: MakeCode, Flags, Reserved, VKey, Message, ExtraInformation */
	uint16_t k[8] = { scanCode, flags, 0, virtualKey };
	uint32_t message = (flags & 1) ? 0x0101 : 0x0100;
	memcpy(&k[4], &message, 4);
	return input(device, RIM_TYPEKEYBOARD, k, 16);
}

intptr_t stub_mouse(intptr_t device, uint16_t buttonFlags, int16_t wheelDelta) {
	/* RAWMOUSE: usFlags, padding, usButtonFlags, usButtonData, then four ULONGs */
	uint16_t m[12] = { 0, 0, buttonFlags, (uint16_t)wheelDelta };
	return input(device, RIM_TYPEMOUSE, m, 24);
}

intptr_t stub_hid(intptr_t device, const uint8_t* report, uint32_t size) {
	uint8_t h[8 + 256];
	uint32_t count = 1;
	if (size > 256) return 0;
	memcpy(h, &size, 4); /* RAWHID: dwSizeHid, dwCount, bRawData */
	memcpy(h + 4, &count, 4);
	memcpy(h + 8, report, size);
	return input(device, RIM_TYPEHID, h, 8 + size);
}

/* ---- user32 ---- */

uint32_t GetRawInputData(intptr_t hRawInput, uint32_t command, void* data, uint32_t* size, uint32_t headerSize) {
	uint32_t seq = (uint32_t)(hRawInput - INPUT_BASE), slot = seq % MAXINPUT;
	if (hRawInput <= INPUT_BASE || inputs[slot].seq != seq) return fail(ERROR_INVALID_HANDLE), (uint32_t)-1;
	if (headerSize != 24 || !size) return fail(ERROR_INVALID_PARAMETER), (uint32_t)-1;
	uint32_t need;
	if (command == RID_INPUT) need = inputs[slot].size;
	else if (command == RID_HEADER) need = 24;
	else return fail(ERROR_INVALID_PARAMETER), (uint32_t)-1;
	if (!data) { *size = need; return 0; }
	if (*size < need) { *size = need; return fail(ERROR_INSUFFICIENT_BUFFER), (uint32_t)-1; }
	memcpy(data, inputs[slot].data, need);
	return need;
}

typedef struct { uint16_t page, usage; uint32_t flags; intptr_t target; } RAWINPUTDEVICE;

int RegisterRawInputDevices(const RAWINPUTDEVICE* list, uint32_t count, uint32_t size) {
	if (size != sizeof(RAWINPUTDEVICE) || !list || count == 0) return fail(ERROR_INVALID_PARAMETER);
	for (uint32_t i = 0; i < count; i++) {
		if ((list[i].flags & RIDEV_REMOVE) && list[i].target) return fail(ERROR_INVALID_PARAMETER);
		if ((list[i].flags & RIDEV_INPUTSINK) && !list[i].target) return fail(ERROR_INVALID_PARAMETER);
	}
	return 1;
}

typedef struct { intptr_t device; uint32_t type; } RAWINPUTDEVICELIST;

uint32_t GetRawInputDeviceList(RAWINPUTDEVICELIST* list, uint32_t* count, uint32_t size) {
	if (size != sizeof(RAWINPUTDEVICELIST) || !count) return fail(ERROR_INVALID_PARAMETER), (uint32_t)-1;
	uint32_t n = 0;
	for (int i = 0; i < MAXDEV; i++) n += devices[i].used;
	if (!list) { *count = n; return 0; }
	if (*count < n) { *count = n; return fail(ERROR_INSUFFICIENT_BUFFER), (uint32_t)-1; }
	n = 0;
	for (int i = 0; i < MAXDEV; i++) {
		if (!devices[i].used) continue;
		list[n].device = DEVICE_BASE + i;
		list[n].type = devices[i].type;
		n++;
	}
	return n;
}

int32_t GetRawInputDeviceInfoW(intptr_t device, uint32_t command, void* data, uint32_t* size) {
	Device* d = deviceAt(device);
	if (!d) return fail(ERROR_INVALID_HANDLE), -1;
	if (!size) return fail(ERROR_INVALID_PARAMETER), -1;
	if (command == RIDI_DEVICENAME) {
		uint32_t need = (uint32_t)strlen(d->path) + 1; /* characters */
		if (!data) { *size = need; return 0; }
		if (*size < need) { *size = need; return fail(ERROR_INSUFFICIENT_BUFFER), -1; }
		widen(data, d->path);
		return (int32_t)need;
	}
	if (command == RIDI_DEVICEINFO) {
		uint32_t info[8] = { 32, d->type };
		if (!data) { *size = 32; return 0; }
		if (*size < 32) { *size = 32; return fail(ERROR_INSUFFICIENT_BUFFER), -1; }
		if (*(uint32_t*)data != 32) return fail(ERROR_INVALID_PARAMETER), -1;
		if (d->type == RIM_TYPEMOUSE) { info[3] = 5; info[5] = 1; } /* buttons; horizontal wheel */
		else if (d->type == RIM_TYPEKEYBOARD) { info[2] = 7; info[4] = 1; info[5] = 12; info[6] = 3; info[7] = 101; }
		else info[5] = (uint32_t)d->usage << 16 | d->page; /* usUsagePage, usUsage */
		memcpy(data, info, 32);
		return 32;
	}
	return fail(ERROR_INVALID_PARAMETER), -1;
}

/* ---- setupapi ---- */

typedef struct { GUID cls; int count; int devs[MAXDEV]; } DevInfoSet;
typedef struct { uint32_t size; GUID cls; uint32_t flags; intptr_t reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t size; GUID cls; uint32_t devInst; intptr_t reserved; } SP_DEVINFO_DATA;

intptr_t SetupDiGetClassDevsW(const GUID* cls, const WCHAR* enumerator, intptr_t parent, uint32_t flags) {
	if (!cls || !(flags & DIGCF_DEVICEINTERFACE)) return fail(ERROR_INVALID_PARAMETER), INVALID_HANDLE_VALUE;
	DevInfoSet* set = calloc(1, sizeof *set);
	if (!set) return fail(ERROR_NOT_ENOUGH_MEMORY), INVALID_HANDLE_VALUE;
	set->cls = *cls;
	for (int i = 0; i < MAXDEV; i++)
		if (devices[i].used && memcmp(&devices[i].iface, cls, sizeof *cls) == 0) set->devs[set->count++] = i;
	return (intptr_t)set;
}

int SetupDiDestroyDeviceInfoList(intptr_t set) {
	if (set == 0 || set == INVALID_HANDLE_VALUE) return fail(ERROR_INVALID_HANDLE);
	free((void*)set);
	return 1;
}

int SetupDiEnumDeviceInterfaces(intptr_t handle, void* devInfo, const GUID* cls, uint32_t index, SP_DEVICE_INTERFACE_DATA* data) {
	DevInfoSet* set = (DevInfoSet*)handle;
	if (!set || handle == INVALID_HANDLE_VALUE) return fail(ERROR_INVALID_HANDLE);
	if (!data || data->size != sizeof *data) return fail(ERROR_INVALID_USER_BUFFER);
	if (index >= (uint32_t)set->count) return fail(ERROR_NO_MORE_ITEMS);
	data->cls = *cls;
	data->flags = 1; /* SPINT_ACTIVE */
	data->reserved = set->devs[index] + 1;
	return 1;
}

int SetupDiGetDeviceInterfaceDetailW(intptr_t set, const SP_DEVICE_INTERFACE_DATA* data, void* detail,
	uint32_t detailSize, uint32_t* required, SP_DEVINFO_DATA* devInfo) {
	int i = data ? (int)data->reserved - 1 : -1;
	if (i < 0 || i >= MAXDEV) return fail(ERROR_INVALID_PARAMETER);
	Device* d = &devices[i];
	uint32_t need = 4 + 2 * ((uint32_t)strlen(d->path) + 1); /* cbSize, then DevicePath */
	if (required) *required = need;
	if (devInfo) {
		if (devInfo->size != sizeof *devInfo) return fail(ERROR_INVALID_USER_BUFFER);
		memset(&devInfo->cls, 0, sizeof devInfo->cls);
		devInfo->devInst = (uint32_t)d->node;
		devInfo->reserved = 0;
	}
	if (!detail) return fail(detailSize ? ERROR_INVALID_USER_BUFFER : ERROR_INSUFFICIENT_BUFFER);
	if (*(uint32_t*)detail != sizeof(void*)) return fail(ERROR_INVALID_USER_BUFFER);
	if (detailSize < need) return fail(ERROR_INSUFFICIENT_BUFFER);
	widen((WCHAR*)((uint8_t*)detail + 4), d->path);
	return 1;
}

int SetupDiGetDeviceInstanceIdW(intptr_t set, const SP_DEVINFO_DATA* devInfo, WCHAR* buffer, uint32_t size, uint32_t* required) {
	Node* n = devInfo ? nodeAt(devInfo->devInst) : 0;
	if (!n) return fail(ERROR_INVALID_PARAMETER);
	uint32_t need = (uint32_t)strlen(n->id) + 1;
	if (required) *required = need;
	if (!buffer || size < need) return fail(ERROR_INSUFFICIENT_BUFFER);
	widen(buffer, n->id);
	return 1;
}

/* ---- CfgMgr32 ---- */

uint32_t CM_Locate_DevNodeW(uint32_t* devInst, const WCHAR* id, uint32_t flags) {
	if (!devInst || !id) return CR_INVALID_POINTER;
	for (int i = 0; i < MAXNODE; i++)
		if (nodes[i].used && wideEq(id, nodes[i].id)) { *devInst = i + 1; return CR_SUCCESS; }
	return CR_NO_SUCH_DEVNODE;
}

uint32_t CM_Get_Parent(uint32_t* parent, uint32_t devInst, uint32_t flags) {
	Node* n = nodeAt(devInst);
	if (!parent) return CR_INVALID_POINTER;
	if (!n) return CR_INVALID_DEVNODE;
	if (!n->parent) return CR_NO_SUCH_DEVNODE;
	*parent = (uint32_t)n->parent;
	return CR_SUCCESS;
}

uint32_t CM_Get_Device_ID_Size(uint32_t* length, uint32_t devInst, uint32_t flags) {
	Node* n = nodeAt(devInst);
	if (!length) return CR_INVALID_POINTER;
	if (!n) return CR_INVALID_DEVNODE;
	*length = (uint32_t)strlen(n->id);
	return CR_SUCCESS;
}

uint32_t CM_Get_Device_IDW(uint32_t devInst, WCHAR* buffer, uint32_t length, uint32_t flags) {
	Node* n = nodeAt(devInst);
	if (!buffer) return CR_INVALID_POINTER;
	if (!n) return CR_INVALID_DEVNODE;
	uint32_t len = (uint32_t)strlen(n->id);
	if (length < len) return CR_BUFFER_SMALL;
	for (uint32_t i = 0; i < len; i++) buffer[i] = (unsigned char)n->id[i];
	if (length > len) buffer[len] = 0;
	return CR_SUCCESS;
}

static const GUID devpkeyDevice = { 0xa45c254e, 0xdf1c, 0x4efd, { 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0 } };
static const GUID devpkeyBusReported = { 0x540b947e, 0x8b40, 0x45bc, { 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2 } };

uint32_t CM_Get_DevNode_PropertyW(uint32_t devInst, const DEVPROPKEY* key, uint32_t* type, void* buffer,
	uint32_t* size, uint32_t flags) {
	Node* n = nodeAt(devInst);
	if (!key || !type || !size || (!buffer && *size)) return CR_INVALID_POINTER;
	if (!n) return CR_INVALID_DEVNODE;
	const char* text = 0;
	int list = 0;
	static const GUID none;
	if (memcmp(&key->fmtid, &devpkeyDevice, sizeof(GUID)) == 0) {
		switch (key->pid) {
		case 2: text = n->desc; break;
		case 3: text = n->hwids; list = 1; break;
		case 6: text = n->service; break;
		case 14: text = n->friendly; break;
		case 21:
			if (memcmp(&n->bus, &none, sizeof none) == 0) return CR_NO_SUCH_VALUE;
			*type = DEVPROP_TYPE_GUID;
			if (*size < sizeof(GUID)) { *size = sizeof(GUID); return CR_BUFFER_SMALL; }
			memcpy(buffer, &n->bus, sizeof(GUID));
			*size = sizeof(GUID);
			return CR_SUCCESS;
		}
	} else if (memcmp(&key->fmtid, &devpkeyBusReported, sizeof(GUID)) == 0 && key->pid == 4) {
		text = n->busDesc;
	}
	if (!text || !*text) return CR_NO_SUCH_VALUE;
	/* a string, or for a list its lines each ended by NUL, then a closing NUL */
	uint32_t len = (uint32_t)strlen(text), need = 2 * (len + 1 + (uint32_t)list);
	*type = list ? DEVPROP_TYPE_STRING_LIST : DEVPROP_TYPE_STRING;
	if (*size < need) { *size = need; return CR_BUFFER_SMALL; }
	WCHAR* w = buffer;
	for (uint32_t i = 0; i < len; i++) w[i] = list && text[i] == '\n' ? 0 : (unsigned char)text[i];
	w[len] = 0;
	if (list) w[len + 1] = 0;
	*size = need;
	return CR_SUCCESS;
}

uint32_t CM_MapCrToWin32Err(uint32_t cr, uint32_t defaultError) {
	switch (cr) {
	case CR_SUCCESS: return 0;
	case CR_INVALID_POINTER: return ERROR_INVALID_USER_BUFFER;
	case CR_INVALID_DEVNODE: return ERROR_INVALID_PARAMETER;
	case CR_NO_SUCH_DEVNODE: return ERROR_FILE_NOT_FOUND;
	case CR_BUFFER_SMALL: return ERROR_INSUFFICIENT_BUFFER;
	case CR_NO_SUCH_VALUE: return ERROR_NOT_FOUND;
	default: return defaultError;
	}
}

/* ---- kernel32 ---- */

intptr_t CreateFileW(const WCHAR* name, uint32_t access, uint32_t share, void* security, uint32_t disposition,
	uint32_t flags, intptr_t templateFile) {
	if (!name || disposition != OPEN_EXISTING) return fail(ERROR_INVALID_PARAMETER), INVALID_HANDLE_VALUE;
	for (int i = 0; i < MAXDEV; i++) {
		if (!devices[i].used || !wideEq(name, devices[i].path)) continue;
		File* f = malloc(sizeof *f);
		if (!f) return fail(ERROR_NOT_ENOUGH_MEMORY), INVALID_HANDLE_VALUE;
		f->magic = FILE_MAGIC;
		f->dev = i;
		return (intptr_t)f;
	}
	return fail(ERROR_FILE_NOT_FOUND), INVALID_HANDLE_VALUE;
}

int CloseHandle(intptr_t handle) {
	File* f = (File*)handle;
	if (!f || handle == INVALID_HANDLE_VALUE || f->magic != FILE_MAGIC) return fail(ERROR_INVALID_HANDLE);
	f->magic = 0;
	free(f);
	return 1;
}

/* ---- hid ---- */

typedef struct {
	uint16_t usage, page, inputLength, outputLength, featureLength, reserved[17];
	uint16_t linkNodes, inputButtonCaps, inputValueCaps, inputDataIndices, rest[6];
} HIDP_CAPS;

/* HIDP_BUTTON_CAPS and HIDP_VALUE_CAPS share this layout up to IsAbsolute and the union at 56 */
typedef struct {
	uint16_t page; uint8_t reportId, isAlias; uint16_t bitField, linkCollection, linkUsage, linkPage;
	uint8_t isRange, isStringRange, isDesignatorRange, isAbsolute;
	uint8_t middle[40];
	uint16_t usageMin, usageMax, stringMin, stringMax, designatorMin, designatorMax, dataIndexMin, dataIndexMax;
} HIDP_CAPS_ENTRY;

typedef struct { uint16_t usage, page; } USAGE_AND_PAGE;

uint8_t HidD_GetPreparsedData(intptr_t handle, Preparsed** preparsed) {
	File* f = (File*)handle;
	if (!f || handle == INVALID_HANDLE_VALUE || f->magic != FILE_MAGIC) return fail(ERROR_INVALID_HANDLE);
	if (!devices[f->dev].used || devices[f->dev].type != RIM_TYPEHID) return fail(ERROR_NOT_FOUND);
	Preparsed* p = malloc(sizeof *p);
	if (!p) return fail(ERROR_NOT_ENOUGH_MEMORY);
	p->magic = PREPARSED_MAGIC;
	p->dev = devices[f->dev];
	*preparsed = p;
	return 1;
}

uint8_t HidD_FreePreparsedData(Preparsed* p) {
	if (!p || p->magic != PREPARSED_MAGIC) return 0;
	p->magic = 0;
	free(p);
	return 1;
}

uint32_t HidP_GetCaps(const Preparsed* p, HIDP_CAPS* caps) {
	if (!p || p->magic != PREPARSED_MAGIC) return HIDP_STATUS_INVALID_PREPARSED_DATA;
	memset(caps, 0, sizeof *caps);
	caps->usage = p->dev.usage;
	caps->page = p->dev.page;
	caps->inputLength = (uint16_t)reportLength(&p->dev);
	caps->linkNodes = 1;
	caps->inputButtonCaps = buttonCount(&p->dev) ? 1 : 0;
	caps->inputValueCaps = p->dev.hasHat ? 1 : 0;
	caps->inputDataIndices = (uint16_t)(buttonCount(&p->dev) + (p->dev.hasHat ? 1 : 0));
	return HIDP_STATUS_SUCCESS;
}

static uint32_t getCaps(int reportType, HIDP_CAPS_ENTRY* caps, uint16_t* length, const Preparsed* p, int value) {
	if (!p || p->magic != PREPARSED_MAGIC) return HIDP_STATUS_INVALID_PREPARSED_DATA;
	if (reportType < 0 || reportType > 2) return HIDP_STATUS_INVALID_REPORT_TYPE;
	const Device* d = &p->dev;
	uint16_t n = reportType == 0 && (value ? d->hasHat : buttonCount(d) > 0);
	if (*length < n) { *length = n; return HIDP_STATUS_BUFFER_TOO_SMALL; }
	*length = n;
	if (!n) return HIDP_STATUS_SUCCESS;
	memset(caps, 0, sizeof *caps);
	caps->linkUsage = d->usage;
	caps->linkPage = d->page;
	caps->isAbsolute = 1;
	if (!value) {
		caps->page = d->btnPage;
		caps->bitField = 0x02; /* Data, Variable, Absolute */
		caps->isRange = 1;
		memcpy(caps->middle, &(uint16_t){ (uint16_t)buttonCount(d) }, 2); /* ReportCount */
		caps->usageMin = d->btnMin;
		caps->usageMax = d->btnMax;
		caps->dataIndexMax = (uint16_t)(buttonCount(d) - 1);
		return HIDP_STATUS_SUCCESS;
	}
	/* HasNull, BitSize 8, ReportCount 1, then LogicalMin and LogicalMax at offsets 40 and 44 */
	caps->page = 0x01;
	caps->bitField = 0x42; /* Data, Variable, Absolute, Null state */
	caps->middle[0] = 1;
	caps->middle[2] = 8;
	caps->middle[4] = 1;
	memcpy(caps->middle + 24, &d->hatMin, 4);
	memcpy(caps->middle + 28, &d->hatMax, 4);
	caps->usageMin = 0x39;
	caps->dataIndexMin = (uint16_t)buttonCount(d);
	return HIDP_STATUS_SUCCESS;
}

uint32_t HidP_GetButtonCaps(int reportType, HIDP_CAPS_ENTRY* caps, uint16_t* length, const Preparsed* p) {
	return getCaps(reportType, caps, length, p, 0);
}

uint32_t HidP_GetValueCaps(int reportType, HIDP_CAPS_ENTRY* caps, uint16_t* length, const Preparsed* p) {
	return getCaps(reportType, caps, length, p, 1);
}

static uint32_t checkReport(int reportType, const Preparsed* p, const uint8_t* report, uint32_t length) {
	if (!p || p->magic != PREPARSED_MAGIC) return HIDP_STATUS_INVALID_PREPARSED_DATA;
	if (reportType != 0) return HIDP_STATUS_INVALID_REPORT_TYPE;
	if (length != (uint32_t)reportLength(&p->dev)) return HIDP_STATUS_INVALID_REPORT_LENGTH;
	if (report[0] != 0) return HIDP_STATUS_INCOMPATIBLE_REPORT_ID;
	return HIDP_STATUS_SUCCESS;
}

uint32_t HidP_GetUsagesEx(int reportType, uint16_t linkCollection, USAGE_AND_PAGE* list, uint32_t* length,
	const Preparsed* p, const uint8_t* report, uint32_t reportLength) {
	uint32_t status = checkReport(reportType, p, report, reportLength);
	if (status != HIDP_STATUS_SUCCESS) return status;
	const Device* d = &p->dev;
	const uint8_t* bits = report + 1 + (d->hasHat ? 1 : 0);
	uint32_t n = 0;
	for (int i = 0; i < buttonCount(d); i++) {
		if (!(bits[i / 8] >> (i % 8) & 1)) continue;
		if (n < *length) { list[n].usage = (uint16_t)(d->btnMin + i); list[n].page = d->btnPage; }
		n++;
	}
	status = n > *length ? HIDP_STATUS_BUFFER_TOO_SMALL : HIDP_STATUS_SUCCESS;
	*length = n;
	return status;
}

uint32_t HidP_GetUsageValue(int reportType, uint16_t page, uint16_t linkCollection, uint16_t usage, uint32_t* value,
	const Preparsed* p, const uint8_t* report, uint32_t reportLength) {
	uint32_t status = checkReport(reportType, p, report, reportLength);
	if (status != HIDP_STATUS_SUCCESS) return status;
	if (!p->dev.hasHat || page != 0x01 || usage != 0x39) return HIDP_STATUS_USAGE_NOT_FOUND;
	*value = report[1];
	return HIDP_STATUS_SUCCESS;
}
