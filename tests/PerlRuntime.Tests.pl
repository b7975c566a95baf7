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
