/*
 * Plane kinds as single bits from 0x01 to 0x80, with None as zero, so they can be combined with |;
 * for example, Header | Body is 3.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	public enum PlaneTypes
	{
		None                 = 0x00,
		Header               = 0x01,
		Body                 = 0x02,
		DefaultHeader        = 0x04,
		DefaultBody          = 0x08,
		SupplementalHeader   = 0x10,
		SupplementalBody     = 0x20,
		PoolPlane            = 0x40,
		ChoreographyPoolPlaneInfo = 0x80
	}
}
