/*
 * Collects, for one target proxy, the attribute names and cultures that the importer queues for
 * deletion. The list starts empty and is appended to through the configuration's
 * DeleteAttributePostProcessingMap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Plugin.XlsSerialization.XlsImport
{
	internal class DeleteAttributePostProcessing
	{
		public DeleteAttributePostProcessing(ProxyBase targetProxy)
		{
			this.TargetProxy = targetProxy;
			this.DeleteAttributeMetaData = new List<Tuple<string, CultureInfo>>();
		}

		public List<Tuple<string, CultureInfo>> DeleteAttributeMetaData { get; }

		public ProxyBase TargetProxy { get; }
	}
}
