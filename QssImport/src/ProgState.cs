/*
 * Names three run states backed by int, with Stopped at zero.
 */
namespace QssImport
{
	internal enum ProgState:int{

			Start=1,
			Stopped=0,
			Paused=2

	}
}
