// Firebird 3 embedded holds /tmp/firebird/fb_init for the life of each process with a database
// open (the Attendant of a fixture, for instance), so test classes that use Firebird in other
// processes must not run side by side: run the classes one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
