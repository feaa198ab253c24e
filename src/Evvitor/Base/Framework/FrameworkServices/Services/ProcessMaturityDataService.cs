/*
 * Resolves and instantiates an IEntityListDataProvider from the "DataProvider" setting, then
 * derives a value from the proxy's primary entity. When "ValueAttribute" yields a non-blank value,
 * it is scored against the "AttributesToPercentageMapping" setting. Otherwise "ValueAttributeName"
 * returns that attribute's raw value as an int or a string. If neither applies, the result is 0.
 */
using Serilog;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using BusinessObjects = Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	public class ProcessMaturityDataService : ICustomDataService
	{
		public string Key => "ProcessMaturityDataService";
		public int Sequence => 200;
		public string ServiceName => "Process Maturity Data Service";

		public object GetData(IEnumerable<KeyValueSetting> settings, ProxyBase proxy, IEventLog log)
		{
			if (proxy == null)
			{
				throw new InvalidCastException("Proxy is null");
			}

			var dataProviderSetting = settings.FirstOrDefault(s => s.Name == "DataProvider");
			if (dataProviderSetting == null)
			{
				throw new InvalidOperationException("The DataProvider has not been specified");
			}

			var dataProviderTypeSplit = dataProviderSetting.Value.Split(',');
			// Exactly one comma means the value is "type, assembly", so that assembly is loaded
			// before Type.GetType resolves the full string; values with more commas skip the load.
			if (dataProviderTypeSplit.Length == 2)
			{
				AppDomain.CurrentDomain.Load(dataProviderTypeSplit[1]);
			}
			var dataProviderType = Type.GetType(dataProviderSetting.Value);
			if (dataProviderType == null)
			{
				throw new InvalidOperationException("The DataProvider has not been specified");
			}
			var dataProvider = Activator.CreateInstance(dataProviderType) as IEntityListDataProvider;
			if (dataProvider == null)
			{
				throw new InvalidOperationException("The DataProvider could not be instantiated.");
			}

			var dataProviderSettings = new Dictionary<string, string>();

			var setting = settings.FirstOrDefault(s => s.Name == "FormatString");

			dataProviderSettings["FormatString"] = setting != null ? setting.Value : "[AT_NAME]";

			var setting2 = settings.FirstOrDefault(s => s.Name == "ValueAttributeName");

			var mapping = new Dictionary<string, int>();

			var setting3 = settings.FirstOrDefault(s => s.Name == "AttributesToPercentageMapping");
			if (setting3 != null && !string.IsNullOrWhiteSpace(setting3.Value))
			{
				// Entries have the form "key:percentage". Entries without a colon or with a
				// non-integer percentage are skipped, and a repeated key keeps its last
				// percentage.
				foreach (var r in setting3.Value.Split(';'))
				{
					var split = r.Split(':');
					if (split.Length < 2)
					{
						continue;
					}
					var key = split[0];
					var value = split[1];
					var percentage = 0;

					if (int.TryParse(value, out percentage))
					{
						mapping[key] = percentage;
					}
				}
			}

			var setting4 = settings.FirstOrDefault(s => s.Name == "ValueAttribute");
			string attributeValue = string.Empty;
			int valueResult = 0;

			if (setting4 != null && !string.IsNullOrWhiteSpace(setting4.Value))
			{
				attributeValue = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, setting4.Value);
			}

			if(!string.IsNullOrWhiteSpace(attributeValue))
			{
				bool foundInMapping = false;
				// Percentages are added in enumeration order up to and including the matching key,
				// giving a cumulative score. With "A:20;B:30;C:50" and value "B", the loop adds
				// 20, then 30, and returns 50.
				foreach (var m in mapping)
				{
					if (m.Key.Equals(attributeValue))
					{
						foundInMapping = true;
						valueResult += m.Value;
						break;
					}

					valueResult += m.Value;
				}

				// A value with no matching key scores 0, not the sum of every entry.
				if(!foundInMapping)
				{
					valueResult = 0;
				}
			}
			else if (setting2 != null && !string.IsNullOrWhiteSpace(setting2.Value))
			{
				// The attribute's declared type is looked up in the current method, so integer
				// attributes come back boxed as int and all others as string.
				var attribute = MethodHelper.GetAttributeType(proxy.Storage.GetFromApplicationLayerStorage(als => als.Context.Method), setting2.Value);
				
				if(attribute.DataType == AttributeDataType.Integer)
				{
					return StorageUtility.GetAttributeValue<int>(proxy.PrimaryEntity, setting2.Value);
				}
				else
				{
					return StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, setting2.Value);
				}
			}

			return valueResult;
		}

		public bool IsValid(IEnumerable<KeyValueSetting> settings)
		{
			// Settings are not checked here; missing or bad settings only fail inside GetData.
			return true;
		}
	}
}
