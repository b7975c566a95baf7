using System;
using PerlRuntime;

// The one interpreter that the tests share, running PerlRuntime.Tests.pl.
static class Perl {
	internal static readonly Interpreter perl;

	static Perl() {
		new Interpreter(ref perl, new String [] { "one", "two" }, false);
	}

	// Calls a sub of the script with the arguments pushed as pushobj pushes them.
	internal static SV Call(String sub, params Object [] args) {
		perl.pushmark();
		foreach (Object o in args) perl.pushobj(o);
		Exception e;
		SV sv = perl.callobj(false, sub, out e);
		if (null!=e) throw e;
		return sv;
	}

	// The value of a line of Perl, as SV.ToObject gives it.
	internal static Object Value(String code) {
		using (SV sv = Call("value", code)) return null==sv ? null : sv.ToObject();
	}
}
