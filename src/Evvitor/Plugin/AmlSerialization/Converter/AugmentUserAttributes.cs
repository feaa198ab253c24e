/*
 * Applies per-user values from converter settings to users in a storage. The constructor parses
 * each setting into a map of Key:Value pairs, keyed by the setting name. The storage Run then
 * matches each setting name to a user's Name and sets the name or an attribute for each pair. It
 * writes one report entry per matched user. The keys Name, FirstName, LastName and Mail get fixed
 * handling, and any other key is used directly as an attribute type. The entity Run makes no
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
	/// <summary>
	/// Add specified missing attributes to users to replace user authentication functions.
	/// </summary>
	/// <example>
	/// <storageConverter>
	///   <operations>
	///     <operation type="Evvitor.Plugin.AmlSerialization.Converter.AugmentUserAttributes, Evvitor.Plugin.AmlSerialization">
	///       <settings>
	///         <setting name="user.one">
	///           <value>Name:User.One</value>
	///         </setting>
	///         <setting name="user.two">
	///           <value>LastName:Doe|FirstName:Jane|Mail:jane.doe@mail.example</value>
	///         </setting>
	///       </settings>
	///     </operation>
	///   </operations>
	/// </storageConverter>
	/// </example>
	internal class AugmentUserAttributes : CustomOperationBase
	{
		/// <summary>
		/// Attribute types written for the FirstName, LastName and Mail keys; any other key is
		/// passed to SetAttributeValue unchanged.
		/// </summary>
		private const string ATTR_TYPE_FIRST_NAME = "ATX_FIRST_NAME";
		private const string ATTR_TYPE_LAST_NAME = "ATX_LAST_NAME";
		private const string ATTR_TYPE_MAIL = "ATX_PROFILE_EMAIL";

		/// <summary>
		/// Augmentation store
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, string>> _augmentations = new Dictionary<string, Dictionary<string, string>>();

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="settings"></param>
		public AugmentUserAttributes(AmlOperationSetting settings)
		{
			foreach (var setting in settings.Settings)
			{
				// Settings with the same name do not merge: the later one replaces the earlier map
				// entirely, so only its pairs are applied.
				if (!_augmentations.ContainsKey(setting.Name))
				{
					_augmentations.Add(setting.Name, ValueToExtensions(setting.Value));
				}
				else // overriding
				{
					_augmentations[setting.Name] = ValueToExtensions(setting.Value);
				}
			}
		}

		/// <summary>
		/// Convert string value to dictionary
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private static Dictionary<string, string> ValueToExtensions(string value)
		{
			// A null result is stored as the entry's value, and Run applies no attributes for it;
			// settings need at least one valid Key:Value pair to have an effect.
			if (string.IsNullOrWhiteSpace(value))
			{
				return null;
			}

			var parts = value.Split('|');
			if (parts == null || parts.Length == 0)
			{
				return null;
			}

			var keyValues = new Dictionary<string, string>();

			foreach (var part in parts)
			{
				// A part must split into exactly two pieces. Parts with no colon, or with a second
				// colon inside the value such as "Mail:a:b", are dropped without a message.
				// Example: "LastName:X|Bad|Mail:m" yields LastName→X and Mail→m.
				var keyValue = part.Split(':');
				if (keyValue != null && keyValue.Length == 2)
				{
					// Add throws when a key repeats within one value, such as two Mail pairs, and
					// that exception leaves the constructor.
					keyValues.Add(keyValue[0], keyValue[1]);
				}
			}

			// A value whose parts all fail the two-piece check returns null, the same as an empty
			// value.
			if (keyValues.Count == 0)
			{
				return null;
			}

			return keyValues;
		}

		/// <summary>
		/// Augment entire model.
		/// </summary>
		/// <param name="storage"> </param>
		/// <param name="options"> </param>
		/// <returns></returns>
		public override bool Run(IStorage storage, ConverterOptions options = null)
		{
			var result = false;

			// Only users the storage returns for edit permission can be augmented; a setting
			// naming any other user ends in the warning below.
			var users = storage.FindEntities<IUser>(permissionType: PermissionType.EditElement);

			foreach (var augmentation in _augmentations)
			{
				// The setting name is compared with the user's current Name using string.Equals,
				// so the match is case-sensitive and the first of several equal names wins.
				var user = users.FirstOrDefault(x => x.Name.Equals(augmentation.Key));
				if (user is {})
				{
					var attributeTypes = new StringBuilder();
					var attributeValues = new StringBuilder();

					int updateValues = 0;

					// A null map yields no pairs, so a matched user is still reported, with 0
					// attributes.
					foreach (var keyValue in augmentation.Value ?? Enumerable.Empty<KeyValuePair<string, string>>())
					{
						if (new[] { "Name", "FirstName", "LastName", "Mail" }.Contains(keyValue.Key))
						{
							if (keyValue.Key == "Name")
							{
								// The rename happens in place, so the report below shows the new
								// name rather than the setting key.
								user.Name = keyValue.Value;
							}
							else if (keyValue.Key == "FirstName")
							{
								user.SetAttributeValue(ATTR_TYPE_FIRST_NAME, keyValue.Value);
							}
							else if (keyValue.Key == "LastName")
							{
								user.SetAttributeValue(ATTR_TYPE_LAST_NAME, keyValue.Value);
							}
							else if (keyValue.Key == "Mail")
							{
								user.SetAttributeValue(ATTR_TYPE_MAIL, keyValue.Value);
							}

							// Applied keys and values are collected as "; "-separated lists for
							// the report; for example, Name and Mail give "Name; Mail" and "'X';
							// 'm'".
							attributeTypes.Append((attributeTypes.Length == 0 ? string.Empty : "; ") + keyValue.Key);
							attributeValues.Append((attributeValues.Length == 0 ? string.Empty : "; ") + "'" + keyValue.Value + "'");
							updateValues++;
						}
						else
						{
							// Unknown keys are still tried as attribute type names, after a
							// warning in the event log.
							if (options is ({ EventLog: { } eventLog }))
							{
								eventLog.LogWarning(0, "Augment user attribute, insecure to process non-standard attribute type '{Key}' for user '{AugmentationKey}'.", keyValue.Key, augmentation.Key);
							}

							// A key the storage rejects is logged and skipped. It is not counted
							// in updateValues, and the remaining pairs are still applied.
							try
							{
								user.SetAttributeValue(keyValue.Key, keyValue.Value);

								attributeTypes.Append((attributeTypes.Length == 0 ? string.Empty : "; ") + keyValue.Key);
								attributeValues.Append((attributeValues.Length == 0 ? string.Empty : "; ") + "'" + keyValue.Value + "'");
								updateValues++;
							}
							catch
							{
								if (options is ({ EventLog: { } errorLog }))
								{
									errorLog.LogError(0, "Augment user attribute failed for attribute type '{Key}' and user '{AugmentationKey}'. Probably unknown attribute type.", keyValue.Key, augmentation.Key);
								}
							}
						}
					}

					// One Information entry is written per matched user whatever the count;
					// without options or a ReportLog nothing is written.
					options?.ReportLog?.Log(ReportLogType.Information, "Augment user attributes", $"Augment user '{user.Name}' with {updateValues} attribute(s).",
						new ReportLogMessageProperty("Classification", "AugmentUserAttribute"),
						new ReportLogMessageProperty("OriginKey", user.OriginKey),
						new ReportLogMessageProperty("EntityType", user.Type),
						new ReportLogMessageProperty("Name", user.Name),
						new ReportLogMessageProperty("AttributeType", attributeTypes.ToString()),
						new ReportLogMessageProperty("AttributeValue", attributeValues.ToString()));
				}
				else
				{
					if (options is ({ EventLog: { } eventLog }))
					{
						eventLog.LogWarning(0, "Augment user attribute, unable to recognize user '{AugmentationKey}'.", augmentation.Key);
					}
				}
			}

			// result is not changed in this method, so the storage run reports false.
			return result;
		}

		/// <summary>
		/// Augment entire model.
		/// </summary>
		/// <param name="entity"> </param>
		/// <param name="options"> </param>
		/// <returns></returns>
		public override bool Run(IEntity entity, ConverterOptions options = null)
		{
			// Per-entity runs make no changes; the work is done only in the storage overload.
			return false;
		}
	}
}
