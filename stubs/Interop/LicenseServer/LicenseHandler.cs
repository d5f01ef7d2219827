// Stand-in for the licence server's COM library (Interop.LicenseServer), which is not here.
// A licence server stand-in always refuses: LcFindLicense finds no licence and returns 0.
namespace Interop.LicenseServer
{
	public interface ILicenseHandler
	{
		/// <summary>Returns a licence handle for the feature, or 0 when none is found.</summary>
		uint LcFindLicense(string feature, int flags);
	}

	public class LicenseHandlerClass : ILicenseHandler
	{
		public uint LcFindLicense(string feature, int flags)
		{
			return 0;
		}
	}
}
