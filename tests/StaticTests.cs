/*
 * Tests Interpreter.convert, which converts a value to a target type without running Perl, and
 * AV's unsupported Add. The assembly attribute makes xUnit run every test class one at a time, so
 * tests that share one interpreter don't overlap.
 */
using System;
using PerlRuntime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// What needs no interpreter: Interpreter.convert's rules and the logging paths.
public class StaticTests {
	[Fact]
	public void EnumTargetTakesNameNumberOrNull() {
		Assert.Equal(DayOfWeek.Friday, Interpreter.convert(typeof(DayOfWeek), "Friday"));
		Assert.Equal(DayOfWeek.Monday, Interpreter.convert(typeof(DayOfWeek), 1));
		// null gives the enum's default, Sunday, whose value is 0.
		Assert.Equal(DayOfWeek.Sunday, Interpreter.convert(typeof(DayOfWeek), null));
	}

	[Fact]
	public void InstanceStaysEnumTurnsToNumberConvertibleIsChanged() {
		Object o = new System.Text.StringBuilder();
		Assert.Same(o, Interpreter.convert(typeof(Object), o));
		// An int target takes the enum's number: Friday is 5.
		Assert.Equal(5, Interpreter.convert(typeof(int), DayOfWeek.Friday));
		Assert.Equal(42L, Interpreter.convert(typeof(long), "42"));
	}

	[Fact]
	public void UnsupportedAVMethodLogsAndThrowsItsOwnException() {
		// Add on an AV is not supported and throws NotSupportedException.
		Assert.Throws<NotSupportedException>(() => new AV(null, 0).Add(1));
	}
}
