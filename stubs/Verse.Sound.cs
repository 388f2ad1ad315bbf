// Stand-in of the game's sound calls (see README.md): no audio, a played sound does nothing.
namespace Verse
{
	public class SoundDef : Def
	{
		public static SoundDef Named(string defName) => DefDatabase<SoundDef>.GetNamed(defName);
	}
}

namespace Verse.Sound
{
	public static class SoundStarter
	{
		public static void PlayOneShot(this SoundDef soundDef, TargetInfo info)
		{
		}
	}
}
