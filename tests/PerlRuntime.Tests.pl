# The script that the tests' Interpreter runs: create finds it beside the test assembly.
use strict;
use PerlNET qw(System System.Text);

our @args = @ARGV;
our $destroyed = 0;

sub echo { return $_[0] }
sub list { return @_ }
sub aref { return [@_] }
sub jagged { return ([1, 2], [3]) }
sub nothing { return }
sub fail { die $_[0] }

# The value of a line of Perl
sub value {
	my $v = eval $_[0];
	die $@ if $@;
	return $v;
}

package Counter;

sub new { return bless { n => 0 }, $_[0] }
sub add { $_[0]{n} += $_[1] }
sub DESTROY { $main::destroyed++ }

# Counts the GCHandles that Perl frees
package main;
our $freed = 0;
{
	no warnings 'redefine';
	my $gch_free = \&PerlNET::gch_free;
	*PerlNET::gch_free = sub { $freed++; goto &$gch_free };
}

sub target { return PerlNET::extract_target($_[0]) }

package Timers;
use PerlNET qw(System.Timers System.Threading);
sub timer { return PerlNET::typeof('Timer') }

package Threading;
use PerlNET qw(System.Threading System.Timers);
sub timer { return PerlNET::typeof('Timer') }
