/*
 * Numbered package types, starting at 1, with no zero member.
 */
namespace Solnenia.Services
{
	public enum PackageType
	{
		Optional=1,

		Core=2,

		Protected=3,

		Install=4,

		Root=5,

		Library=6,

		Manifest=7,

		LibraryUpdater=8
	}
}
