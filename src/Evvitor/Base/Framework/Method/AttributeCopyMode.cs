/*
 * Six copy rules for attributes; Allways is zero, so it is the default value.
 */
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method
{
	public enum AttributeCopyMode
	{
		Allways,
		CopyOnlyInSameStorage,
		CopyOnlyInOtherStorage,
		DoNotCopy,
		CopyInOtherStorageAndToNewVersion,
		DoNotCopyToNewVersion
	}
}
