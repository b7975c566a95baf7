/*
 * Tests the .NET side: starting the interpreter, eval and how a die becomes an exception, pushing
 * arguments to call subs, methods and constructors, and reading SVs back as .NET values. Every
 * call keeps one order: pushmark first, then the pushes, then a call method that takes what was
 * pushed. Perl.Call and CallArray wrap that order for the script's subs such as echo, value and
 * fail. The interpreter is shared with DotNetTests, so globals such as $main::x persist between
 * tests.
 */
using System;
using System.Text;
using PerlRuntime;
using Xunit;

// .NET uses Perl: starting it, eval, calling subs and methods, reading values.
public class PerlTests {
	static Interpreter perl = Perl.perl;

	[Fact]
	public void StartRunsTheScriptWithTheArguments() {
		Assert.True(perl.IsAlive);
		// The start arguments, one and two, are visible in @main::args.
		Assert.Equal("one two", Perl.Value("\"@main::args\""));
		Assert.Equal(0, Environment.ExitCode);
	}

	[Fact]
	public void EvalRunsPerlAndADieBecomesAPerlException() {
		perl.eval("$main::x = 6 * 7");
		Assert.Equal(42, Perl.Value("$main::x"));

		PerlException pe = Assert.Throws<PerlException>(() => perl.eval("die 'oops'"));
		Assert.Equal("oops", pe.Message);
		Assert.Matches(@"^   at unknown in \(eval \d+\):line 1$", pe.StackTrace);

		Exception e;
		perl.eval("die \"two\\nlines at x.pl line 12.\\n\"", out e);
		Assert.Equal("two\nlines", e.Message);
		Assert.Equal("   at unknown in x.pl:line 12", e.StackTrace);
		// With no place in it, the message keeps its newline and the trace is empty.
		perl.eval("die \"no place\\n\"", out e);
		Assert.Equal("no place\n", e.Message);
		Assert.Equal("", e.StackTrace);
		perl.eval("1", out e);
		Assert.Null(e);
	}

	[Fact]
	public void ADotNetExceptionDiedWithComesBackAsItself() {
		Exception thrown = new InvalidOperationException("from .NET"), e;
		perl.pushmark();
		perl.pushobj(thrown);
		// The exception that was died with comes back as the same object, not as a wrapper.
		perl.callvoid(false, "fail", out e);
		Assert.Same(thrown, e);
	}

	[Fact]
	public void PushedValuesComeBackWithTheirTypes() {
		// One value of each primitive type, plus decimal and a reference object; each must come
		// back with exactly its type, so (byte)5 is not widened.
		Object [] values = { "text", true, 'c', (sbyte)-1, (short)-2, 3, 4L, (byte)5, (ushort)6, 7u,
			UInt64.MaxValue, 1.5, 2.5f, 3.25m, new StringBuilder("sb") };
		foreach (Object o in values) {
			using (SV sv = Perl.Call("echo", o)) {
				Object back = sv.ToObject();
				Assert.Equal(o.GetType(), back.GetType());
				Assert.Equal(o, back);
			}
		}
		// Pushing null gives undef, and callobj returns null rather than an SV for it.
		Assert.Null(Perl.Call("echo", new Object [] { null }));
	}

	[Fact]
	public void CallsvGivesOnlyAnObjectOfThePackageAskedFor() {
		Exception e;
		perl.pushmark();
		perl.pushstr("Counter");
		// callsv returns the result only when it is an object of the package asked for, here
		// Counter.
		using (SV counter = perl.callsv(true, "new", "Counter", out e)) {
			perl.pushmark();
			perl.pushobj(counter);
			perl.pushobj(5);
			Assert.Equal(5, perl.callobj(true, "add", out e).ToObject());
		}
		perl.pushmark();
		perl.pushstr("Counter");
		// A Counter is asked for as Other, so the result is null.
		Assert.Null(perl.callsv(true, "new", "Other", out e));
		perl.pushmark();
		perl.pushstr("Counter");
		// echo returns a plain string, not an object, so the result is null.
		Assert.Null(perl.callsv(false, "echo", "Counter", out e));
		perl.pushmark();
		perl.pushstr("died");
		// When the sub dies, the result is null too and the reason comes through e.
		Assert.Null(perl.callsv(false, "fail", "Counter", out e));
		Assert.StartsWith("died", e.Message);
	}

	/// <summary>
	/// The same push order as Perl.Call, but callarray converts the result into an array of type t,
	/// throwing whatever error comes back.
	/// </summary>
	static Object CallArray(String sub, bool wantarray, Type t, params Object [] args) {
		perl.pushmark();
		foreach (Object o in args) perl.pushobj(o);
		Exception e;
		Object a = perl.callarray(false, sub, wantarray, out e, t);
		if (null!=e) throw e;
		return a;
	}

	[Fact]
	public void CallarrayFillsTypedArrays() {
		// Elements are converted to Int32 from an int, the string '2' and the double 3.0.
		Assert.Equal(new int [] { 1, 2, 3 }, CallArray("list", true, typeof(int[]), 1, "2", 3.0));
		Assert.Equal(new String [] { "a", "b" }, CallArray("aref", false, typeof(String[]), "a", "b"));
		Assert.Equal(new int [][] { new int [] { 1, 2 }, new int [] { 3 } }, CallArray("jagged", true, typeof(int[][])));
		Assert.Equal(new DayOfWeek [] { DayOfWeek.Monday, DayOfWeek.Friday },
			CallArray("list", true, typeof(DayOfWeek[]), "Monday", "Friday"));
		Assert.Empty((int[])CallArray("nothing", true, typeof(int[])));
		// Empty output with wantarray true gives an empty array; with wantarray false it gives
		// null.
		Assert.Null(CallArray("nothing", false, typeof(int[])));
		Assert.Throws<PerlException>(() => CallArray("fail", true, typeof(int[]), "died"));
	}

	[Fact]
	public void NewobjMakesAPerlObjectWhoseMethodsCanBeCalled() {
		Exception e;
		using (SV counter = perl.newobj("Counter", new WeakReference(this), false)) {
			// newobj blesses into Counter, so the SV derives from it.
			Assert.True(counter.IsDerivedFrom("Counter"));
			perl.pushmark();
			perl.pushobj(counter);
			perl.pushobj(3);
			Assert.Equal(3, perl.callobj(true, "add", out e).ToObject());
		}
	}

	[Fact]
	public void ToObjectReadsEachKindOfValue() {
		Assert.Equal("h\u00e9llo \u263a", Perl.Value("'h\u00e9llo \u263a'"));
		Assert.Equal(5, Perl.Value("5"));
		// Too big for Int32, so it comes back as Int64; ~0 on the next line becomes
		// UInt64.MaxValue.
		Assert.Equal(3000000000L, Perl.Value("3000000000"));
		Assert.Equal(UInt64.MaxValue, Perl.Value("~0"));
		Assert.Equal(0.5, Perl.Value("1/2"));
		Assert.Null(Perl.Value("undef"));
		// A reference comes back as an SV, and ToObject on that SV gives the referent.
		SV r = (SV)Perl.Value("\\'referent'");
		Assert.Equal("referent", r.ToObject());
		r.Dispose();
		using (SV rv = (SV)Perl.Value("[10, 20, 30]")) {
			// Dereferences to an AV that can be counted, enumerated and indexed; index 3 of 3
			// items throws.
			AV av = (AV)rv.ToObject();
			Assert.Equal(3, av.Count);
			int sum = 0;
			foreach (SV item in av) sum += item.ToInt32();
			Assert.Equal(60, sum);
			Assert.Throws<ArgumentOutOfRangeException>(() => av[3]);
			av.Dispose();
		}
	}

	[Fact]
	public void ConversionsFollowPerl() {
		// The string '0.0' is true in Perl, while the number 0.0 is false.
		String [] falses = { "''", "'0'", "0", "0.0" }, trues = { "'0.0'", "-1", "[]" };
		foreach (String s in falses) using (SV sv = Perl.Call("value", s)) Assert.False(sv.ToBoolean(), s);
		foreach (String s in trues) using (SV sv = Perl.Call("value", s)) Assert.True(sv.ToBoolean(), s);
		using (SV sv = Perl.Call("echo", false)) Assert.False(sv.ToBoolean());
		using (SV sv = Perl.Call("value", "'42'")) Assert.Equal(42, sv.ToInt32());
		using (SV sv = Perl.Call("value", "2**40")) Assert.Equal(1L << 40, sv.ToInt64());
		// ToInt64 uses the object's overloaded numeric conversion.
		using (SV sv = Perl.Call("value", "{ package Big; use overload '0+' => sub { 2**40 } } bless [], 'Big'")) Assert.Equal(1L << 40, sv.ToInt64());
		using (SV sv = Perl.Call("value", "'2.5'")) Assert.Equal(2.5, sv.ToDouble());
		using (SV sv = Perl.Call("value", "'1.25'")) Assert.Equal(1.25m, sv.ToDecimal());
		using (SV sv = Perl.Call("value", "7")) Assert.Equal("7", sv.ToString());
		// ToChar gives the first character.
		using (SV sv = Perl.Call("value", "'xyz'")) Assert.Equal('x', sv.ToChar());
	}

	[Fact]
	public void DisposeReleasesAnOwnedSVOnce() {
		perl.eval("$main::destroyed = 0");
		SV counter = Perl.Call("value", "Counter->new");
		counter.Dispose();
		// A second Dispose releases nothing more, so $main::destroyed stays at 1.
		counter.Dispose();
		Assert.Equal(1, Perl.Value("$main::destroyed"));
	}

	[Fact]
	public void DumpPrintsTypeFlagsAndValues() {
		String dump = Perl.Output(() => { using (SV sv = Perl.Call("value", "\\'hi'")) sv.Dump(); });
		Assert.Contains("Type RV", dump);
		// ROK marks a reference; the dump also shows the referent's PV and its length, CUR 2.
		Assert.Contains("Flags (ROK) 0x00080000", dump);
		Assert.Contains("PV  hi", dump);
		Assert.Contains("CUR 2", dump);
	}
}
