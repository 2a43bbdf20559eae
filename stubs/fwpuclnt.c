/* Stand-in for fwpuclnt.dll, the Windows Filtering Platform's API, which Linux lacks. It filters
 * nothing: each engine handle keeps its sublayers and filters in memory, every filter added is
 * written to standard error with its conditions decoded, and closing the handle drops them. The
 * structs follow the layouts that src/Wfp.cs marshals. The build compiles it into
 * libfwpuclnt.dll.so, the name under which .NET finds fwpuclnt.dll on Linux. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } Guid;
typedef struct { uint16_t *name, *description; } DisplayData;
typedef struct { uint32_t size; uint8_t *data; } ByteBlob;
typedef struct { uint32_t type; union { uint8_t u8; uint16_t u16; uint32_t u32; uint32_t *mask; } v; } Value;
typedef struct { Guid field; uint32_t match; Value value; } Condition;
typedef struct { Guid key; DisplayData display; uint32_t flags; Guid *provider; ByteBlob data; uint16_t weight; } SubLayer;
typedef struct {
	Guid key; DisplayData display; uint32_t flags; Guid *provider; ByteBlob data;
	Guid layer, subLayer; Value weight; uint32_t count; Condition *conditions;
	uint32_t action; Guid filterType; uint64_t context[2]; Guid *reserved; uint64_t id; Value effectiveWeight;
} Filter;

typedef struct Engine { struct Engine *next; uintptr_t handle; Guid *subLayers; int subLayerCount; uint64_t *filters; int filterCount; } Engine;

enum { InvalidHandle = 6, SubLayerNotFound = 0x80320007 };

static const struct { Guid key; const char *name; } names[] = {
	{ { 0xc38d57d1, 0x05a7, 0x4c33, { 0x90, 0x4f, 0x7f, 0xbc, 0xee, 0xe6, 0x0e, 0x82 } }, "connect" },
	{ { 0xa82acc24, 0x4ee1, 0x4ee1, { 0xb4, 0x65, 0xfd, 0x1d, 0x25, 0xcb, 0x10, 0xa4 } }, "forward" },
	{ { 0xb235ae9a, 0x1d64, 0x49b8, { 0xa4, 0x4c, 0x5f, 0xf3, 0xd9, 0x09, 0x50, 0x45 } }, "remote address" },
	{ { 0xae96897e, 0x2e94, 0x4bc9, { 0xb3, 0x13, 0xb2, 0x7e, 0xe8, 0x0e, 0x57, 0x4d } }, "source address" },
	{ { 0x2d79133b, 0xb390, 0x45c6, { 0x86, 0x99, 0xac, 0xac, 0xea, 0xaf, 0xed, 0x33 } }, "destination address" },
	{ { 0x3971ef2b, 0x623e, 0x4f9a, { 0x8c, 0xb1, 0x6e, 0x79, 0xb8, 0x06, 0xb9, 0xa7 } }, "protocol" },
	{ { 0xc35a604d, 0xd22b, 0x4e1a, { 0x91, 0xb4, 0x68, 0xf6, 0x74, 0xee, 0x67, 0x4b } }, "remote port" },
};

static Engine *engines;
static uintptr_t lastHandle;
static uint64_t lastFilter;

static const char *Name (const Guid *key)
{
	for (size_t i = 0; i < sizeof names / sizeof names[0]; i++)
		if (memcmp (&names[i].key, key, sizeof (Guid)) == 0)
			return names[i].name;
	return "unknown";
}

static Engine *Find (void *handle)
{
	for (Engine *e = engines; e; e = e->next)
		if (e->handle == (uintptr_t) handle)
			return e;
	return NULL;
}

/* Writes an address given in host order as a dotted quad. */
static void Quad (uint32_t a)
{
	fprintf (stderr, "%u.%u.%u.%u", a >> 24, a >> 16 & 255, a >> 8 & 255, a & 255);
}

uint32_t FwpmEngineOpen0 (const uint16_t *server, uint32_t authn, void *identity, const void *session, void **handle)
{
	Engine *e = calloc (1, sizeof (Engine));
	e->handle = ++lastHandle;
	e->next = engines;
	engines = e;
	*handle = (void *) e->handle;
	fprintf (stderr, "fwpuclnt: engine %lu opened\n", (unsigned long) e->handle);
	return 0;
}

uint32_t FwpmSubLayerAdd0 (void *handle, const SubLayer *layer, void *sd)
{
	Engine *e = Find (handle);
	if (!e)
		return InvalidHandle;
	e->subLayers = realloc (e->subLayers, (e->subLayerCount + 1) * sizeof (Guid));
	e->subLayers[e->subLayerCount++] = layer->key;
	return 0;
}

uint32_t FwpmFilterAdd0 (void *handle, const Filter *filter, void *sd, uint64_t *id)
{
	Engine *e = Find (handle);
	if (!e)
		return InvalidHandle;
	int i = 0;
	while (i < e->subLayerCount && memcmp (&e->subLayers[i], &filter->subLayer, sizeof (Guid)) != 0)
		i++;
	if (i == e->subLayerCount)
		return SubLayerNotFound;
	e->filters = realloc (e->filters, (e->filterCount + 1) * sizeof (uint64_t));
	e->filters[e->filterCount++] = *id = ++lastFilter;
	fprintf (stderr, "fwpuclnt: engine %lu filter %llu %s:", (unsigned long) e->handle, (unsigned long long) *id, Name (&filter->layer));
	if (filter->count == 0)
		fprintf (stderr, " no conditions");
	for (uint32_t c = 0; c < filter->count; c++) {
		const Condition *condition = &filter->conditions[c];
		fprintf (stderr, "%s %s ", c ? "," : "", Name (&condition->field));
		switch (condition->value.type) {
		case 1:
			fprintf (stderr, "%u", condition->value.v.u8);
			break;
		case 2:
			fprintf (stderr, "%u", condition->value.v.u16);
			break;
		case 3:
			Quad (condition->value.v.u32);
			break;
		case 0x100:
			Quad (condition->value.v.mask[0]);
			fprintf (stderr, " mask ");
			Quad (condition->value.v.mask[1]);
			break;
		default:
			fprintf (stderr, "of type %u", condition->value.type);
		}
	}
	fprintf (stderr, "\n");
	return 0;
}

uint32_t FwpmEngineClose0 (void *handle)
{
	for (Engine **p = &engines; *p; p = &(*p)->next) {
		Engine *e = *p;
		if (e->handle == (uintptr_t) handle) {
			fprintf (stderr, "fwpuclnt: engine %lu closed, %d filters dropped\n", (unsigned long) e->handle, e->filterCount);
			*p = e->next;
			free (e->subLayers);
			free (e->filters);
			free (e);
			return 0;
		}
	}
	return InvalidHandle;
}
