/* Stand-in for the native Perl host Perl58NH920_64, which can't be had. It runs Perl through Debian's
 * libperl and shows .NET views: blocks in the 64-bit Perl 5.8 layout that src/SV.cs reads,
 * each holding a reference to the real SV behind it. ../shared/HOST.md is its contract. */
#include <EXTERN.h>
#include <perl.h>
#include <XSUB.h>
#include <dlfcn.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

EXTERN_C void xs_init(pTHX);

/* Perl 5.8's types and flags */
enum { T_NULL = 0, T_IV = 1, T_NV = 2, T_RV = 3, T_PV = 4, T_PVIV = 5, T_PVNV = 6, T_PVMG = 7,
	T_PVLV = 9, T_PVAV = 10, T_PVHV = 11, T_PVCV = 12, T_PVGV = 13, T_PVFM = 14, T_PVIO = 15 };
#define F_OBJECT 0x1000
#define F_IOK 0x10000
#define F_NOK 0x20000
#define F_POK 0x40000
#define F_ROK 0x80000
#define F_IOKp 0x1000000
#define F_NOKp 0x2000000
#define F_POKp 0x4000000
#define F_UTF8 0x20000000
#define F_IVisUV 0x80000000u
#define F_VALUE (F_IOK | F_NOK | F_POK | F_IOKp | F_NOKp | F_POKp)

/* libperl's SvTYPE in the 5.8 numbering */
static const U8 types[] = { T_NULL, T_IV, T_NV, T_PV, T_PVMG, T_PVIV, T_PVNV, T_PVMG, T_PVMG,
	T_PVGV, T_PVLV, T_PVAV, T_PVHV, T_PVCV, T_PVFM, T_PVIO };

typedef struct view view;
struct view {
	void *any;		/* +0 the body */
	U32 refcnt;		/* +8 */
	U32 flags;		/* +12, the type in the low byte */
	SV *real;		/* the real SV */
	U32 ok;			/* the value flags it was built with */
	U32 added;		/* what it added to its referent's count */
	struct {
		void *pv;	/* +0 the text, the referent, the elements or the DECIMAL bytes */
		IV cur, len, iv;	/* +8, +16, +24 */
		union { NV nv; IV i64; } n;	/* +32 */
		void *unused40;
		view *stash;	/* +48 */
		void *unused56[3];
		char *name;	/* +80, of a stash */
	} body;
};

typedef struct { view **v; int n, max; } list;

/* A System.Decimal, passed by value */
typedef struct { char b[16]; } DECIMAL;

/* A VARIANT: the type in the first 2 bytes, the value at byte 8 */
typedef struct {
	U16 vt, reserved[3];
	union { I8 c; I16 s; I32 i; I64 l; U8 b; U16 us; U32 ui; U64 ul; float f; double d; void *p; } u;
	void *record;
} VARIANT;

typedef int (*slot_fn)(void *, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t, intptr_t);
#define SLOT(n) ((slot_fn)(*(void ***)iface)[n])

static PerlInterpreter *host_perl;
static void *iface;		/* IInterpreter, as a COM interface pointer */
static pthread_mutex_t queue_lock = PTHREAD_MUTEX_INITIALIZER;
static list queue;		/* views that decref released */
static list pending;		/* error views, freed at the next call */

static void add(list *l, view *v)
{
	if (l->n == l->max)
		l->v = realloc(l->v, (l->max = 2 * l->max + 16) * sizeof(view *));
	l->v[l->n++] = v;
}

/* Builds the view of sv, with count 1, holding a reference to sv */
static view *mkview(SV *sv)
{
	view *v = calloc(1, sizeof(view));
	U32 t, f = 0;

	v->any = &v->body;
	v->refcnt = 1;
	v->real = SvREFCNT_inc(sv);
	t = SvTYPE(sv) < sizeof types ? types[SvTYPE(sv)] : T_PVMG;
	if (SvROK(sv)) {
		/* 1 from the holder and one for each other reference that Perl holds to the referent */
		v->added = SvREFCNT(SvRV(sv));
		v->body.pv = mkview(SvRV(sv));
		((view *)v->body.pv)->refcnt = v->added;
		t = T_RV;
		f = F_ROK;
	} else if (SvTYPE(sv) == SVt_PVAV) {
		SSize_t i, n = av_top_index((AV *)sv) + 1;
		view **e = calloc(n + 1, sizeof(view *));

		for (i = 0; i < n; i++) {
			SV **p = av_fetch((AV *)sv, i, 0);
			e[i] = mkview(p ? *p : &PL_sv_undef);
		}
		v->body.pv = e;
		v->body.cur = v->body.len = n - 1;
	} else if (SvTYPE(sv) > SVt_PVAV || isGV_with_GP(sv)) {
		/* contents not copied */
	} else if (!SvOK(sv)) {
		t = T_NULL;
	} else {
		if (SvIOKp(sv)) {
			v->body.iv = SvIVX(sv);
			f |= F_IOKp | (SvIOK(sv) ? F_IOK : 0) | (SvIsUV(sv) ? F_IVisUV : 0);
		}
		if (SvNOKp(sv)) {
			v->body.n.nv = SvNVX(sv);
			f |= F_NOKp | (SvNOK(sv) ? F_NOK : 0);
		}
		if (SvPOKp(sv)) {
			char *s = malloc(SvCUR(sv) + 1);

			memcpy(s, SvPVX(sv), SvCUR(sv));
			s[SvCUR(sv)] = 0;
			v->body.pv = s;
			v->body.cur = SvCUR(sv);
			v->body.len = SvCUR(sv) + 1;
			f |= F_POKp | (SvPOK(sv) ? F_POK : 0) | (SvUTF8(sv) ? F_UTF8 : 0);
		}
	}
	if (SvOBJECT(sv)) {
		const char *name = HvNAME(SvSTASH(sv));
		view *s = calloc(1, sizeof(view));

		s->any = &s->body;
		s->refcnt = 1;
		s->flags = T_PVHV;
		s->body.name = strdup(name);
		v->body.stash = s;
		f |= F_OBJECT;
		/* Int64 and UInt64 boxes keep their value at +32 */
		if (!strcmp(name, "PerlNET::Int64") || !strcmp(name, "PerlNET::UInt64"))
			v->body.n.i64 = v->body.iv;
	}
	v->flags = t | f;
	v->ok = f & F_VALUE;
	return v;
}

static void release(view *v, U32 n)
{
	IV i;

	if ((I32)(v->refcnt -= n) > 0)
		return;
	/* .NET freed the GCHandle itself: clear the real box so that its DESTROY doesn't */
	if (v->ok && !(v->flags & F_VALUE) && SvOBJECT(v->real))
		SvOK_off(v->real);
	if ((v->flags & 0xff) == T_RV) {
		release(v->body.pv, v->added);
	} else if ((v->flags & 0xff) == T_PVAV) {
		for (i = 0; i <= v->body.cur; i++)
			release(((view **)v->body.pv)[i], 1);
		free(v->body.pv);
	} else {
		free(v->body.pv);
	}
	if (v->body.stash) {
		free(v->body.stash->body.name);
		free(v->body.stash);
	}
	SvREFCNT_dec(v->real);
	free(v);
}

/* Takes a reference to sv and gives the view of it; sv may be NULL */
static view *viewof(SV *sv)
{
	view *v;

	if (!sv)
		return NULL;
	v = mkview(sv);
	SvREFCNT_dec(sv);
	return v;
}

/* A BSTR under Mono: UTF-16 text, its byte length in the 4 bytes before it, malloc'd from there */
static SV *bstr2sv(const U16 *p)
{
	U32 i, n = p ? ((const U32 *)p)[-1] / 2 : 0;
	SV *sv = newSVpvs("");

	for (i = 0; i < n; i++) {
		U8 buf[UTF8_MAXBYTES + 1];
		UV c = p[i];

		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && p[i + 1] >= 0xDC00 && p[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (p[++i] - 0xDC00);
		sv_catpvn(sv, (char *)buf, uvchr_to_utf8(buf, c) - buf);
	}
	SvUTF8_on(sv);
	return sv;
}

static U16 *sv2bstr(SV *sv)
{
	STRLEN len;
	const U8 *s = (const U8 *)SvPV(sv, len), *end = s + len;
	U32 *b = malloc(4 + 2 * len + 2);
	U16 *p = (U16 *)(b + 1), *d = p;

	while (s < end) {
		STRLEN l = 1;
		UV c = SvUTF8(sv) ? utf8_to_uvchr_buf(s, end, &l) : *s;

		s += l ? l : 1;
		if (c >= 0x10000) {
			c -= 0x10000;
			*d++ = 0xD800 + (c >> 10);
			c = 0xDC00 + (c & 0x3FF);
		}
		*d++ = c;
	}
	*d = 0;
	*b = (d - p) * 2;
	return p;
}

/* Frees a BSTR that .NET handed over, giving its text */
static SV *takebstr(U16 *p)
{
	SV *sv = bstr2sv(p);

	if (p)
		free((char *)p - 4);
	return sv;
}

static SV *box(const char *package, SV *value)
{
	return sv_bless(newRV_noinc(value), gv_stashpv(package, GV_ADD));
}

/* A .NET result as a new SV; with rt 1 a long is a .NET object and a ushort a char */
static SV *from_variant(VARIANT *r, int rt)
{
	switch (r->vt) {
	case 8: return takebstr(r->u.p);
	case 16: return newSViv(r->u.c);
	case 2: return newSViv(r->u.s);
	case 3: return newSViv(r->u.i);
	case 20: return rt ? box("PerlNET::GCH", newSViv(r->u.l)) : newSViv(r->u.l);
	case 17: return newSVuv(r->u.b);
	case 18: return rt ? box("PerlNET::Char", newSVuv(r->u.us)) : newSVuv(r->u.us);
	case 19: return newSVuv(r->u.ui);
	case 21: return newSVuv(r->u.ul);
	case 4: return newSVnv(r->u.f);
	case 5: return newSVnv(r->u.d);
	case 11: return newSVsv(r->u.s ? &PL_sv_yes : &PL_sv_no);
	case 9:
		((void (*)(void *))(*(void ***)r->u.p)[2])(r->u.p);
		croak("A System.Decimal result can't be read from C under Mono");
	}
	return newSV(0);
}

/* Each export but decref starts here: carries out the releases that decref queued */
static void begin(void)
{
	list q;

	PERL_SET_CONTEXT(host_perl);
	pthread_mutex_lock(&queue_lock);
	q = queue;
	memset(&queue, 0, sizeof queue);
	pthread_mutex_unlock(&queue_lock);
	while (q.n)
		release(q.v[--q.n], 1);
	free(q.v);
}

static void flush(void)
{
	begin();
	while (pending.n)
		release(pending.v[--pending.n], 1);
}

/* Ends a call that pushmark began: the view of res (or 0) and, in *err, the view of $@ (or 0) */
static long long finish(SV *res, long long *err)
{
	SV *e = ERRSV;
	SV *copy = SvROK(e) || SvTRUE(e) ? newSVsv(e) : NULL;

	FREETMPS;
	LEAVE;
	*err = (long long)viewof(copy);
	if (*err)
		add(&pending, (view *)*err);
	return (long long)viewof(res);
}

static I32 call(int method, const char *sub, I32 flags)
{
	flush();
	return method ? call_method(sub, flags | G_EVAL) : call_pv(sub, flags | G_EVAL);
}

static void push(SV *sv)
{
	dSP;
	XPUSHs(sv_2mortal(sv));
	PUTBACK;
}

/* The functions by which Perl calls .NET: the IInterpreter slot, what it takes (x the calling package's
 * name, v a value, g a .NET object's GCHandle, i an integer, a the remaining arguments) and what it
 * returns (O an object, N a typed null, v nothing, i an int, d a double, s a string) */
static const struct { const char *name; int slot; const char *sig; } callbacks[] = {
	{ "svdump", 7, "vv" }, { "gch_free", 8, "vg" }, { "boolify", 11, "ig" }, { "numify", 12, "dg" },
	{ "stringify", 13, "sg" }, { "array_fetchsize", 14, "ig" }, { "array_fetch", 15, "Ogi" },
	{ "array_store", 16, "vgiv" }, { "prop_fetch", 17, "Ogv" }, { "prop_store", 18, "vgvv" },
	{ "prop_fetch_static", 19, "Oxvv" }, { "prop_store_static", 20, "vxvvv" },
	{ "enumeration", 21, "Og" }, { "enum_value", 22, "Oxvv" }, { "typeof", 23, "Oxv" },
	{ "null", 23, "Nxv" }, { "mkarray", 24, "Oxvva" }, { "ctor", 25, "Oxva" },
	{ "call", 26, "Oxgva" }, { "call_static", 27, "Oxvva" },
};

XS(callback)
{
	dXSARGS;
	const char *s, *sig = callbacks[XSANY.any_i32].sig;
	intptr_t a[7] = { 0 };
	view *held[4];
	int n = 0, i = 0, nheld = 0, rt = 0, hr;
	long long e = 0;
	VARIANT r;
	SV *res;

	memset(&r, 0, sizeof r);
	for (s = sig + 1; *s; s++)
		n += *s != 'x' && *s != 'a';
	if (items < n)
		croak("Not enough arguments for PerlNET::%s", callbacks[XSANY.any_i32].name);
	for (n = 0, s = sig + 1; *s; s++) {
		SV *sv;

		if (*s == 'x') {
			sv = sv_2mortal(newSVpv(CopSTASHPV(PL_curcop), 0));
		} else if (*s == 'a') {
			AV *av = newAV();

			while (i < items)
				av_push(av, newSVsv(ST(i++)));
			sv = sv_2mortal(newRV_noinc((SV *)av));
		} else {
			sv = ST(i++);
		}
		if (*s == 'g')
			a[n++] = SvIV(SvROK(sv) ? SvRV(sv) : sv);
		else if (*s == 'i')
			a[n++] = SvIV(sv);
		else
			a[n++] = (intptr_t)(held[nheld++] = mkview(sv));
	}
	a[n++] = (intptr_t)&e;
	if (*sig == 'O' || *sig == 'N')
		a[n++] = (intptr_t)&rt;
	if (*sig != 'v')
		a[n++] = (intptr_t)&r;
	hr = SLOT(callbacks[XSANY.any_i32].slot)(iface, a[0], a[1], a[2], a[3], a[4], a[5], a[6]);
	while (nheld)
		release(held[--nheld], 1);
	if (hr < 0)
		croak("IInterpreter call failed: 0x%x", hr);
	if (e)
		croak_sv(sv_2mortal(box("PerlNET::GCH", newSViv(e))));
	switch (*sig) {
	case 'v': XSRETURN_EMPTY;
	case 'i': res = newSViv(*(int *)&r); break;
	case 'd': res = newSVnv(*(double *)&r); break;
	case 's': res = takebstr(*(U16 **)&r); break;
	default:
		res = from_variant(&r, rt);
		if (*sig == 'N' && SvROK(res))
			sv_bless(res, gv_stashpv("PerlNET::Null", GV_ADD));
	}
	ST(0) = sv_2mortal(res);
	XSRETURN(1);
}

/* The WeakReference handle that newobj(..., mixed) keeps in its object */
static int free_weak(pTHX_ SV *sv, MAGIC *mg)
{
	long long e = 0;

	if (mg->mg_ptr)
		SLOT(8)(iface, (intptr_t)mg->mg_ptr, (intptr_t)&e, 0, 0, 0, 0, 0);
	return 0;
}

static MGVTBL weak_vtbl = { 0, 0, 0, 0, free_weak };

XS(extract_target)
{
	dXSARGS;
	MAGIC *mg = items && SvROK(ST(0)) ? mg_findext(SvRV(ST(0)), PERL_MAGIC_ext, &weak_vtbl) : NULL;
	long long e = 0, h = 0;

	if (mg && mg->mg_ptr) {
		SLOT(9)(iface, (intptr_t)mg->mg_ptr, (intptr_t)&e, (intptr_t)&h, 0, 0, 0, 0);
		mg->mg_ptr = NULL;
	}
	if (e)
		croak_sv(sv_2mortal(box("PerlNET::GCH", newSViv(e))));
	ST(0) = h ? sv_2mortal(box("PerlNET::GCH", newSViv(h))) : &PL_sv_undef;
	XSRETURN(1);
}

static void host_init(pTHX)
{
	I32 i;

	xs_init(aTHX);
	for (i = 0; i < (I32)(sizeof callbacks / sizeof *callbacks); i++) {
		CV *cv = newXS(form("PerlNET::%s", callbacks[i].name), callback, __FILE__);

		CvXSUBANY(cv).any_i32 = i;
	}
	newXS("PerlNET::extract_target", extract_target, __FILE__);
}

long long create(void *interp, int debug, const char *filename, const char *progname,
	const char *check, long long paperl, int *exitstatus)
{
	static int argc;
	static char **argv, **env, *args[5], inc[PATH_MAX + 2], script[PATH_MAX];
	Dl_info info;
	VARIANT r;
	char *dot;
	int n = 0, rt = 0, status;

	if (!host_perl) {
		PERL_SYS_INIT3(&argc, &argv, &env);
		/* so that XS modules find libperl's symbols */
		if (dladdr((void *)Perl_newSV, &info))
			dlopen(info.dli_fname, RTLD_LAZY | RTLD_GLOBAL | RTLD_NOLOAD);
	}
	iface = interp;
	((unsigned (*)(void *))(*(void ***)iface)[1])(iface);
	if (*exitstatus == 1)
		dup2(1, 2);
	dladdr((void *)create, &info);
	snprintf(inc, sizeof inc, "-I%s", info.dli_fname);
	*strrchr(inc, '/') = 0;
	snprintf(script, sizeof script - 3, "%s", filename);
	dot = strrchr(script, '.');
	strcpy(dot && dot > strrchr(script, '/') ? dot : script + strlen(script), ".pl");

	host_perl = perl_alloc();
	PERL_SET_CONTEXT(host_perl);
	perl_construct(host_perl);
	PL_exit_flags |= PERL_EXIT_DESTRUCT_END;
	args[n++] = (char *)progname;
	args[n++] = inc;
	args[n++] = "-MPerlNET";
	if (access(script, R_OK) == 0) {
		args[n++] = script;
	} else {
		args[n++] = "-e";
		args[n++] = "";
	}
	status = perl_parse(host_perl, host_init, n, args, NULL);
	if (status) {
		*exitstatus = status;
		return 0;
	}

	memset(&r, 0, sizeof r);
	SLOT(10)(iface, (intptr_t)host_perl, (intptr_t)&rt, (intptr_t)&r, 0, 0, 0, 0);
	if (r.vt == 20 && rt) {
		AV *av = get_av("ARGV", GV_ADD);
		long long e = 0;
		int i, count = 0;

		SLOT(14)(iface, r.u.l, (intptr_t)&e, (intptr_t)&count, 0, 0, 0, 0);
		for (i = 0; i < count; i++) {
			VARIANT s;

			memset(&s, 0, sizeof s);
			SLOT(15)(iface, r.u.l, i, (intptr_t)&e, (intptr_t)&rt, (intptr_t)&s, 0, 0);
			av_push(av, from_variant(&s, rt));
		}
		SLOT(8)(iface, r.u.l, (intptr_t)&e, 0, 0, 0, 0, 0);
	}
	*exitstatus = perl_run(host_perl);
	PerlIO_flush(NULL);
	return (long long)host_perl;
}

void destroy(long long perl)
{
	flush();
	perl_destruct(host_perl);
	perl_free(host_perl);
}

void eval(long long perl, const char *cmd, long long *err)
{
	SV *sv;

	flush();
	ENTER;
	SAVETMPS;
	sv = sv_2mortal(newSVpv(cmd, 0));
	sv_utf8_decode(sv);
	eval_sv(sv, G_SCALAR | G_DISCARD);
	finish(NULL, err);
}

long long newobj(long long perl, const char *package, long long weak, int mixed)
{
	HV *hv;
	long long e = 0;

	flush();
	hv = newHV();
	if (mixed)
		sv_magicext((SV *)hv, NULL, PERL_MAGIC_ext, &weak_vtbl, (char *)weak, 0);
	else
		SLOT(8)(iface, weak, (intptr_t)&e, 0, 0, 0, 0, 0);
	return (long long)viewof(box(package, (SV *)hv));
}

void pushmark(long long perl)
{
	begin();
	{
		dSP;
		ENTER;
		SAVETMPS;
		PUSHMARK(SP);
		PUTBACK;
	}
}

void callvoid(long long perl, int method, const char *sub, long long *err)
{
	call(method, sub, G_VOID | G_DISCARD);
	finish(NULL, err);
}

long long callobj(long long perl, int method, const char *sub, long long *err)
{
	SV *res = NULL;

	if (call(method, sub, G_SCALAR) == 1) {
		dSP;
		SV *sv = POPs;

		PUTBACK;
		if (SvOK(sv))
			res = newSVsv(sv);
	}
	return finish(res, err);
}

long long callarray(long long perl, int method, const char *sub, int wantarray, long long *err)
{
	I32 i, n = call(method, sub, wantarray ? G_ARRAY : G_SCALAR);
	SV *res = NULL;
	dSP;

	if (wantarray && n > 0) {
		res = (SV *)newAV();
		for (i = 0; i < n; i++)
			av_store((AV *)res, i, newSVsv(SP[i - n + 1]));
	} else if (n == 1 && SvOK(*SP)) {
		res = SvROK(*SP) ? SvREFCNT_inc(SvRV(*SP)) : newSVsv(*SP);
	}
	SP -= n;
	PUTBACK;
	return finish(res, err);
}

void decref(long long perl, view *v)
{
	pthread_mutex_lock(&queue_lock);
	add(&queue, v);
	pthread_mutex_unlock(&queue_lock);
}

void pushsv(long long perl, view *v)
{
	begin();
	push(SvTYPE(v->real) == SVt_PVAV || SvTYPE(v->real) == SVt_PVHV ? newRV_inc(v->real) : SvREFCNT_inc(v->real));
}

void pushstr(long long perl, const U16 *s) { begin(); push(bstr2sv(s)); }
void pushnull(long long perl) { begin(); push(newSV(0)); }
void pushInt32(long long perl, int i) { begin(); push(newSViv(i)); }
void pushDouble(long long perl, double d) { begin(); push(newSVnv(d)); }
void pushgch(long long perl, long long h) { begin(); push(box("PerlNET::GCH", newSViv(h))); }
void pushBoolean(long long perl, int b) { begin(); push(box("PerlNET::Boolean", newSViv(b != 0))); }
void pushChar(long long perl, int c) { begin(); push(box("PerlNET::Char", newSViv(c))); }
void pushSByte(long long perl, signed char i) { begin(); push(box("PerlNET::SByte", newSViv(i))); }
void pushInt16(long long perl, short i) { begin(); push(box("PerlNET::Int16", newSViv(i))); }
void pushByte(long long perl, unsigned char i) { begin(); push(box("PerlNET::Byte", newSViv(i))); }
void pushUInt16(long long perl, unsigned short i) { begin(); push(box("PerlNET::UInt16", newSViv(i))); }
void pushUInt32(long long perl, unsigned int i) { begin(); push(box("PerlNET::UInt32", newSViv(i))); }
void pushInt64(long long perl, long long i) { begin(); push(box("PerlNET::Int64", newSViv(i))); }
void pushUInt64(long long perl, unsigned long long i) { begin(); push(box("PerlNET::UInt64", newSVuv(i))); }
void pushSingle(long long perl, float f) { begin(); push(box("PerlNET::Single", newSVnv(f))); }
void pushDecimal(long long perl, DECIMAL d) { begin(); push(box("PerlNET::Decimal", newSVpvn(d.b, 16))); }

int sv_2bool_(long long perl, view *v) { begin(); return SvTRUE(v->real); }
long long sv_2iv_(long long perl, view *v) { begin(); return SvIV(v->real); }
double sv_2nv_(long long perl, view *v) { begin(); return SvNV(v->real); }
U16 *sv_2pv_(long long perl, view *v) { begin(); return sv2bstr(v->real); }
long long sv_2i64_(long long perl, view *v) { begin(); return SvIsUV(v->real) ? (long long)SvUV(v->real) : SvIV(v->real); }
