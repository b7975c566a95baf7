using System;
using System.IO;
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

	// What the action prints on Console.Out.
	internal static String Output(Action action) {
		TextWriter stdout = Console.Out;
		StringWriter output = new StringWriter();
		Console.SetOut(output);
		try {
			action();
		} finally {
			Console.SetOut(stdout);
		}
		return output.ToString();
	}
}
