/*
 * Turns attribute values on entities into user objects, either by reusing one already in the users
 * list or by creating one, and then links the attribute to that user by adding the user's origin
 * key through RelatedEntitiesContext. CreateUsersFromUserAttributeTypes splits each configured
 * attribute's value and passes each piece to SubCreateUserFromUserAttributeType. That method
 * resolves user-name values at once and queues first/last-name values in the shared
 * firstLastNameAttributes list. SetUserNamesToUsersFromOtherAttributes works through that list,
 * matching parsed names against the users list by a cascade driven by the RecognizeEqualityBy
 * setting, and creates a user only when nothing matches. Every creation goes through the
 * CreateUser override, which can deactivate and report the new user. The users list grows as users
 * are added, so later values can match users added for earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class ConvertUserAttributesExtended : ConvertUserAttributesOperation
    {
        /// <summary>
        /// Used as the report-log group name, with the ProtocolPrefix setting put in front when
        /// that setting is not blank.
        /// </summary>
        public const string GROUP__CONVERT_USER_ATTRIBUTES_EXTENDED = "Convert user attributes extended";
        private const string MESSAGE__POSTPONED_USER_RECOGNIZED = "User '{0}' of type '{1}' recognized for postponed user data '{2}'.";
        private const string MESSAGE__USER_CREATED = "User '{0}' of type '{1}' created.";
        private const string MESSAGE__USER_CREATION_POSTPONED = "User creation postponed with last name '{0}', first name '{1}' and abbreviation '{2}'.";
        private const string MESSAGE__USER_ENRICHED = "User '{0}' of type '{1}' enriched.";
        /// <summary>
        /// These three names must equal the named groups of the base-class name regex, because they
        /// are read from its matches and compared against the RecognizeEqualityBy entries.
        /// </summary>
        private const string REGEX_GROUP_ABBREVIATION = "abbreviation";
        private const string REGEX_GROUP_FIRSTNAME = "firstname";
        private const string REGEX_GROUP_LASTNAME = "lastname";
        protected const string TITLE_ATTR_TYPE = "ATX_PROFILE_TITLE";
        /// <summary>
        /// Name of the user attribute that holds an abbreviation; when blank, abbreviations are
        /// neither checked against users nor stored on them.
        /// </summary>
        private readonly string _abbreviationAttribute;
        private readonly bool _deactivate;
        /// <summary>
        /// Splits one attribute value into several user values; when blank, the whole value is
        /// handled as a single user value.
        /// </summary>
        private readonly string _multiValueDelimiter;
        private readonly string _protocolPrefix;
        /// <summary>
        /// Regex group names from the RecognizeEqualityBy setting; the lookup cascade in
        /// SetUserNamesToUsersFromOtherAttributes enables or skips its steps depending on which
        /// names are present.
        /// </summary>
        private readonly HashSet<string> _recognizeEqualityBy;
        private readonly bool _reportEnrichUser;
        private readonly bool _reportSuccess;
        private readonly bool _reportUserRecognized;

        /// <summary>
        /// Plain OperationSetting is rejected at runtime; only the AmlOperationSetting overload can
        /// build an instance.
        /// </summary>
        public ConvertUserAttributesExtended(Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.OperationSetting settings) : base(settings)
        {
            throw new NotSupportedException("Use constructor with parameter type 'AmlOperationSetting'.");
        }

        public ConvertUserAttributesExtended(AmlOperationSetting operationSetting) : base(operationSetting)
        {
            // When operationSetting is null, no field is assigned and all keep their type
            // defaults.
            if (operationSetting != null)
            {
                _multiValueDelimiter = operationSetting.TryGetValue("MultiValueDelimiter", out KeyValueSetting kvsSetting) ? kvsSetting.Value : null;
                _abbreviationAttribute = operationSetting.TryGetValue("AbbreviationAttribute", out kvsSetting) ? kvsSetting.Value : null;
                // Without the setting, matching uses the default set {"lastname"}, which enables
                // the last-name-only and first-plus-last-name steps of the cascade.
                _recognizeEqualityBy = operationSetting.TryGetValue("RecognizeEqualityBy", out kvsSetting) ? kvsSetting.SplitValueToHashSet() : new HashSet<string>() { REGEX_GROUP_LASTNAME };
                _deactivate = operationSetting.GetValueBool("Deactivate", false);
                _reportSuccess = operationSetting.GetValueBool("ReportSuccess", false);
                // An empty string rather than null, so the prefix test in the log calls sees a
                // blank value.
                _protocolPrefix = operationSetting.TryGetValue("ProtocolPrefix", out kvsSetting) ? kvsSetting.GetValue<string>() : string.Empty;
                _reportEnrichUser = operationSetting.GetValueBool("ReportEnrichUser", false);
                _reportUserRecognized = operationSetting.GetValueBool("ReportUserRecognized", false);
            }
        }

        protected override IUser CreateUser(IStorage context, string userType, string username, ConverterOptions options)
        {
            IUser user = base.CreateUser(context, userType, username, options);

            // A null result from the base is passed on unchanged; deactivation and reporting apply
            // only to users that were really created.
            if (user != null && _deactivate)
            {
                // The Deactivate setting creates users with Role.None instead of keeping the role
                // the base assigned.
                user.SetRole(Role.None);
            }

            if (user != null && _reportSuccess)
            {
                options?.ReportLog?.Log(ReportLogType.Information, (!string.IsNullOrWhiteSpace(_protocolPrefix) ? (_protocolPrefix + GROUP__CONVERT_USER_ATTRIBUTES_EXTENDED) : GROUP__CONVERT_USER_ATTRIBUTES_EXTENDED), string.Format(MESSAGE__USER_CREATED, user.Name, userType), new ReportLogMessageProperty("Classification", "CreateUser"), new ReportLogMessageProperty("OriginKey", user.OriginKey), new ReportLogMessageProperty("EntityType", userType), new ReportLogMessageProperty("Name", user.Name));
            }

            return user;
        }

        protected override void CreateUsersFromUserAttributeTypes(IStorage context, string userType, List<string> attributeTypes, Dictionary<string, string> mailTypeMapping, IEnumerable<IEntity> entities, List<IAttribute> firstLastNameAttributes, ConverterOptions options, List<IUser> users)
        {
            // An empty attribute type list ends the method before any entity is enumerated.
            if (attributeTypes.Count == 0)
            {
                // no attribute to convert to user types configured
                return;
            }

            foreach (IEntity entity in entities)
            {
                IEnumerable<IAttribute> attributes = entity.GetAttributes(attributeTypes);

                foreach (IAttribute attribute in attributes)
                {
                    // Trims spaces, line breaks and pipe characters from both ends; a null
                    // attribute value becomes null and is skipped by the next check.
                    string value = attribute.Value?.ToString().Trim(new[] { ' ', '\n', '\r', '|' });

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        // attribute has no value, skip...
                        continue;
                    }

                    IEnumerable<string> values;

                    if (string.IsNullOrWhiteSpace(_multiValueDelimiter))
                    {
                        values = value.YieldThis<string>();
                    }
                    else
                    {
                        // RemoveEmptyEntries drops only empty pieces, so whitespace-only pieces
                        // still come through: with delimiter ";" the value "a; ;b" gives "a", " ",
                        // "b", and " " is skipped below.
                        values = value.Split(separator: new[] { _multiValueDelimiter }, options: StringSplitOptions.RemoveEmptyEntries);
                    }

                    foreach (string val in values)
                    {
                        if (string.IsNullOrWhiteSpace(val))
                        {
                            // if attribute has no value, we can not create a user, skip...
                            continue;
                        }

                        // Each piece is trimmed again, since pieces from the inner part of the
                        // value can still carry spaces, line breaks or pipes around the delimiter.
                        string cleanedValue = val.Trim(new[] { ' ', '\n', '\r', '|' });

                        if (string.IsNullOrWhiteSpace(cleanedValue))
                        {
                            // attribute has no value after cleanup/trim, skip...
                            continue;
                        }

                        SubCreateUserFromUserAttributeType(context, userType, mailTypeMapping, firstLastNameAttributes, options, users, entity, attribute, cleanedValue);
                    }
                }

            }
        }

        protected override void SetUserNamesToUsersFromOtherAttributes(IStorage context, string userType, List<IAttribute> firstLastNameAttributes, ConverterOptions options, List<IUser> users)
        {
            // Iterates over a copy because a successful match removes the attribute from
            // firstLastNameAttributes, and changing a List while enumerating it directly would
            // throw.
            foreach (IAttribute attribute in firstLastNameAttributes.ToList())
            {
                // Stays false unless at least one piece of this attribute resolves to a user; a
                // false value clears the attribute afterwards.
                bool succeeded = false;

                string value = attribute.Value?.ToString().Trim(new[] { ' ', '\n', '\r', '|' });

                if (!string.IsNullOrWhiteSpace(value))
                {
                    IEnumerable<string> values;

                    if (string.IsNullOrWhiteSpace(_multiValueDelimiter))
                    {
                        values = value.YieldThis<string>();
                    }
                    else
                    {
                        values = value.Split(separator: new[] { _multiValueDelimiter }, options: StringSplitOptions.RemoveEmptyEntries);
                    }

                    foreach (string val in values)
                    {
                        string cleanedValue = val.Trim(new[] { ' ', '\n', '\r', '|' });

                        // A piece that does not match the base-class name regex is ignored and
                        // adds nothing towards success.
                        Match firstLastName = _firstLastNameRegex.Match(cleanedValue);

                        if (firstLastName.Success)
                        {
                            string firstName = firstLastName.Groups[REGEX_GROUP_FIRSTNAME].Value;
                            string lastName = firstLastName.Groups[REGEX_GROUP_LASTNAME].Value;
                            string abbreviation = firstLastName.Groups[REGEX_GROUP_ABBREVIATION].Value;

                            IUser user = null;

                            // Most specific step, used only when all three parts were parsed: the
                            // user name must contain first name, last name and abbreviation.
                            if (!string.IsNullOrWhiteSpace(firstName) && !string.IsNullOrWhiteSpace(lastName) && !string.IsNullOrWhiteSpace(abbreviation))
                            {
                                user = users.FirstOrDefault(x =>
                                    x.Name.Contains(firstName) && x.Name.Contains(lastName) && x.Name.Contains(abbreviation));

                                // When an abbreviation attribute is configured, the candidate also
                                // needs that stored value to equal the parsed abbreviation; a user
                                // with no stored value fails the test and the later steps are
                                // tried.
                                if (user != null && !string.IsNullOrWhiteSpace(_abbreviationAttribute))
                                {
                                    if (user.GetAttributeValue(_abbreviationAttribute, System.Globalization.CultureInfo.InvariantCulture)?.ToString() != abbreviation)
                                    {
                                        user = null;
                                    }
                                }
                            }

                            // If "abbreviation" is in RecognizeEqualityBy but the value had none,
                            // first name plus last name alone are enough.
                            if (user == null && !string.IsNullOrWhiteSpace(firstName) && !string.IsNullOrWhiteSpace(lastName) && _recognizeEqualityBy.Contains(REGEX_GROUP_ABBREVIATION) && string.IsNullOrWhiteSpace(abbreviation))
                            {
                                user = users.FirstOrDefault(x =>
                                    x.Name.Contains(firstName) && x.Name.Contains(lastName));
                            }

                            // If "abbreviation" is not in RecognizeEqualityBy, first and last name
                            // are matched whether or not an abbreviation was parsed; with the
                            // default set, first name "X" and last name "Y" match any user whose
                            // name contains both.
                            if (user == null && !string.IsNullOrWhiteSpace(firstName) && !string.IsNullOrWhiteSpace(lastName) && !_recognizeEqualityBy.Contains(REGEX_GROUP_ABBREVIATION))
                            {
                                user = users.FirstOrDefault(x =>
                                    x.Name.Contains(firstName) && x.Name.Contains(lastName));
                            }

                            // Last name plus a parsed abbreviation, used when the set includes
                            // "abbreviation" but not "firstname"; the abbreviation is checked only
                            // against the configured attribute, not against the user name.
                            if (user == null && !string.IsNullOrWhiteSpace(lastName) && !_recognizeEqualityBy.Contains(REGEX_GROUP_FIRSTNAME) && _recognizeEqualityBy.Contains(REGEX_GROUP_ABBREVIATION) && !string.IsNullOrWhiteSpace(abbreviation))
                            {
                                user = users.FirstOrDefault(x => x.Name.Contains(lastName));

                                if (user != null && !string.IsNullOrWhiteSpace(_abbreviationAttribute))
                                {
                                    if (user.GetAttributeValue(_abbreviationAttribute, System.Globalization.CultureInfo.InvariantCulture)?.ToString() != abbreviation)
                                    {
                                        user = null;
                                    }
                                }
                            }

                            // Same last-name-only lookup when the set asks for abbreviations but
                            // this value had none.
                            if (user == null && !string.IsNullOrWhiteSpace(lastName) && !_recognizeEqualityBy.Contains(REGEX_GROUP_FIRSTNAME) && _recognizeEqualityBy.Contains(REGEX_GROUP_ABBREVIATION) && string.IsNullOrWhiteSpace(abbreviation))
                            {
                                user = users.FirstOrDefault(x => x.Name.Contains(lastName));
                            }

                            // Last-name-only lookup when neither "firstname" nor "abbreviation" is
                            // in the set; with the default set, last name "Y" matches the first
                            // user whose name contains "Y" after the first-plus-last step found
                            // nothing.
                            if (user == null && !string.IsNullOrWhiteSpace(lastName) && !_recognizeEqualityBy.Contains(REGEX_GROUP_FIRSTNAME) && !_recognizeEqualityBy.Contains(REGEX_GROUP_ABBREVIATION))
                            {
                                user = users.FirstOrDefault(x => x.Name.Contains(lastName));
                            }

                            // The following three steps mirror the last-name steps with first
                            // names and are used only when "lastname" is missing from the set.
                            if (user == null && !string.IsNullOrWhiteSpace(firstName) && !_recognizeEqualityBy.Contains(REGEX_GROUP_LASTNAME) && _recognizeEqualityBy.Contains(REGEX_GROUP_ABBREVIATION) && !string.IsNullOrWhiteSpace(abbreviation))
                            {
                                user = users.FirstOrDefault(x =>
                                    x.Name.Contains(firstName) && x.Name.Contains(abbreviation));
                            }

                            if (user == null && !string.IsNullOrWhiteSpace(firstName) && !_recognizeEqualityBy.Contains(REGEX_GROUP_LASTNAME) && _recognizeEqualityBy.Contains(REGEX_GROUP_ABBREVIATION) && string.IsNullOrWhiteSpace(abbreviation))
                            {
                                user = users.FirstOrDefault(x => x.Name.Contains(firstName));
                            }

                            if (user == null && !string.IsNullOrWhiteSpace(firstName) && !_recognizeEqualityBy.Contains(REGEX_GROUP_LASTNAME) && !_recognizeEqualityBy.Contains(REGEX_GROUP_ABBREVIATION))
                            {
                                user = users.FirstOrDefault(x => x.Name.Contains(firstName));
                            }

                            // Last lookup before creation: a user whose whole name equals the full
                            // matched text, ignoring case.
                            if (user == null)
                            {
                                user = users.FirstOrDefault(x =>
                                  x.Name.Equals(firstLastName.Value, StringComparison.InvariantCultureIgnoreCase));
                            }

                            if (user == null)
                            {
                                // The new user is named after the full matched text and is added
                                // to the users list so that later pieces and attributes can match
                                // it.
                                user = CreateUser(context, userType, firstLastName.Value, options);

                                if (user != null)
                                {
                                    users.Add(user);
                                }
                            }
                            else if (_reportUserRecognized)
                            {
                                // Reported only for users found in the list, not for users just
                                // created, which CreateUser reports on its own.
                                options?.ReportLog?.Log(ReportLogType.Information, (!string.IsNullOrWhiteSpace(_protocolPrefix) ? (_protocolPrefix + GROUP__CONVERT_USER_ATTRIBUTES_EXTENDED) : GROUP__CONVERT_USER_ATTRIBUTES_EXTENDED), string.Format(MESSAGE__POSTPONED_USER_RECOGNIZED, user.Name, userType, firstLastName.Value), new ReportLogMessageProperty("Classification", "UserRecognized"), new ReportLogMessageProperty("OriginKey", user.OriginKey), new ReportLogMessageProperty("EntityType", userType), new ReportLogMessageProperty("Name", user.Name), new ReportLogMessageProperty("Details", "First name '" + firstName + "', last name '" + lastName + "' abbreviation '" + abbreviation + "'."));
                            }

                            if (user != null)
                            {
                                // Each name part is written only when the user has no value for it
                                // yet, so an existing name is never overwritten by a later match.
                                user.SetAttributeValue("ATX_LAST_NAME", user.GetAttributeValue("ATX_LAST_NAME", System.Globalization.CultureInfo.InvariantCulture) ?? lastName);
                                user.SetAttributeValue("ATX_FIRST_NAME", user.GetAttributeValue("ATX_FIRST_NAME", System.Globalization.CultureInfo.InvariantCulture) ?? firstName);

                                if (!string.IsNullOrWhiteSpace(_abbreviationAttribute))
                                {
                                    user.SetAttributeValue(_abbreviationAttribute, System.Globalization.CultureInfo.InvariantCulture, user.GetAttributeValue(_abbreviationAttribute, System.Globalization.CultureInfo.InvariantCulture) ?? abbreviation);
                                }

                                // A raw value that starts with a pipe is kept on the entity; any
                                // other value is cleared, since the link to the user now stands
                                // for it.
                                if (attribute.Value != null && !attribute.Value.ToString().StartsWith("|"))
                                {
                                    attribute.Entity.SetAttributeValue(attribute.Type, attribute.Culture, null);
                                }

                                // Appends to the origin keys already linked for this attribute
                                // rather than replacing them, so an attribute with several
                                // resolved pieces keeps one key per user.
                                List<string> originKeys = new List<string>(RelatedEntitiesContext.GetOriginKeys(attribute.Entity, attribute.Type, attribute.Culture));
                                originKeys.Add(user.EnsureOriginKey().OriginKey);
                                RelatedEntitiesContext.SetOriginKeys(attribute.Entity, attribute.Type, attribute.Culture, originKeys.ToArray());

                                // Removes the attribute from the shared list so that it is not
                                // handled again.
                                firstLastNameAttributes.Remove(attribute);

                                succeeded = true;
                            }
                        }
                    }

                    if (!succeeded)
                    {
                        // Sets the value to null when no piece resolved to a user, which includes
                        // a value that is null or blank after trimming.
                        attribute.Value = null;
                    }
                }
            }
        }

        /// <summary>
        /// Handles one cleaned user value and does one of three things: resolves it to a user now,
        /// queues it for name matching, or drops it.
        /// </summary>
        protected override void SubCreateUserFromUserAttributeType(IStorage context, string userType, Dictionary<string, string> mailTypeMapping, List<IAttribute> firstLastNameAttributes, ConverterOptions options, List<IUser> users, IEntity entity, IAttribute attribute, string value)
        {

            // First tries to read the value as the origin key of a user already in the list.
            IUser user = users.FirstOrDefault(u => u.OriginKey == value);

            // When the value equals this fixed key and the storage is an ApplicationLayerStorage,
            // the storage's system user is used.
            if (user == null && value == "D899223B-5896-4E5E-89CD-2281FB6A683A" && context is ApplicationLayerStorage)
            {
                user = ((ApplicationLayerStorage)context).GetSystemUser();
            }

            Match validatedUserName = _userNameRegex.Match(value);
            Match firstLastName = _firstLastNameRegex.Match(value);

            // A user-name match wins over a first/last-name match; a user already found by origin
            // key is kept and the name lookup is skipped.
            if (validatedUserName.Success)
            {
                if (user == null)
                {
                    user = users.FirstOrDefault(x =>
                    x.Name.Equals(validatedUserName.Value, StringComparison.InvariantCultureIgnoreCase));
                }

                // A null result from CreateUser leaves user null, so none of the enrichment or
                // linking below runs and the attribute keeps its value.
                if (user == null)
                {
                    user = CreateUser(context, userType, validatedUserName.Value, options);

                    if (user != null)
                    {
                        users.Add(user);
                    }
                }

                if (user != null)
                {
                    // mailTypeMapping pairs this attribute type with the type of a mail attribute
                    // on the same entity, read here at the invariant culture.
                    if (mailTypeMapping.TryGetValue(attribute.Type, out string mailValue))
                    {
                        IAttribute mailAttribute = entity.GetAttribute(mailTypeMapping[attribute.Type], System.Globalization.CultureInfo.InvariantCulture);

                        if (mailAttribute != null)
                        {
                            string mail = mailAttribute.Value?.ToString();

                            // The mail is copied to ATX_PROFILE_EMAIL only when it is not empty
                            // and matches the base-class mail regex.
                            if (!string.IsNullOrEmpty(mail) && _userMailRegex.IsMatch(mail))
                            {
                                user.SetAttributeValue("ATX_PROFILE_EMAIL", mail);

                                if (_reportEnrichUser)
                                {
                                    options?.ReportLog?.Log(ReportLogType.Information, (!string.IsNullOrWhiteSpace(_protocolPrefix) ? (_protocolPrefix + GROUP__CONVERT_USER_ATTRIBUTES_EXTENDED) : GROUP__CONVERT_USER_ATTRIBUTES_EXTENDED), string.Format(MESSAGE__USER_ENRICHED, user.Name, userType), new ReportLogMessageProperty("Classification", "EnrichUser"), new ReportLogMessageProperty("OriginKey", user.OriginKey), new ReportLogMessageProperty("EntityType", userType), new ReportLogMessageProperty("Name", user.Name), new ReportLogMessageProperty("Details", "Add mail address '" + mail + "'. Source entity is '" + entity.TryGetDebuggingName() + "' if type '" + entity.Type + "' with origin key '" + entity.OriginKey + "'."));
                                }
                            }

                            // The mail attribute is deleted once it is found, whether or not its
                            // value was copied to the user.
                            context.Delete(mailAttribute.PrimaryKey);
                        }
                    }

                    // Groups[0] is the whole regex match, so the full matched text becomes the
                    // last name, but only when the user has none yet.
                    if (firstLastName.Success && !string.IsNullOrWhiteSpace(firstLastName.Groups[0].Value))
                    {
                        user.SetAttributeValue("ATX_LAST_NAME", user.GetAttributeValue("ATX_LAST_NAME", System.Globalization.CultureInfo.InvariantCulture) ?? firstLastName.Groups[0].Value);

                        if (_reportEnrichUser)
                        {
                            options?.ReportLog?.Log(ReportLogType.Information, (!string.IsNullOrWhiteSpace(_protocolPrefix) ? (_protocolPrefix + GROUP__CONVERT_USER_ATTRIBUTES_EXTENDED) : GROUP__CONVERT_USER_ATTRIBUTES_EXTENDED), string.Format(MESSAGE__USER_ENRICHED, user.Name, userType), new ReportLogMessageProperty("Classification", "EnrichUser"), new ReportLogMessageProperty("OriginKey", user.OriginKey), new ReportLogMessageProperty("EntityType", userType), new ReportLogMessageProperty("Name", user.Name), new ReportLogMessageProperty("Details", string.Format("Last name refreshed/set to '{0}' for recognized last name '{1}'.", user.GetAttributeValue("ATX_LAST_NAME", System.Globalization.CultureInfo.InvariantCulture), firstLastName.Groups[0].Value) + " Source entity is '" + entity.TryGetDebuggingName() + "' if type '" + entity.Type + "' with origin key '" + entity.OriginKey + "'."));
                        }
                    }

                    // Same rule as in SetUserNamesToUsersFromOtherAttributes: a raw value starting
                    // with a pipe stays, any other is cleared before the link is added.
                    if (attribute.Value != null && !attribute.Value.ToString().StartsWith("|"))
                    {
                        attribute.Entity.SetAttributeValue(attribute.Type, attribute.Culture, null);
                    }

                    // Adds the user's origin key to the keys already linked for this attribute,
                    // and EnsureOriginKey supplies the key that gets linked.
                    List<string> originKeys = new List<string>(RelatedEntitiesContext.GetOriginKeys(entity, attribute.Type, attribute.Culture));
                    originKeys.Add(user.EnsureOriginKey().OriginKey);
                    RelatedEntitiesContext.SetOriginKeys(entity, attribute.Type, attribute.Culture, originKeys.ToArray());

                    return;
                }


            }
            else if (firstLastName.Success)
            {
                // Puts off creating the user: the attribute is added to firstLastNameAttributes,
                // the list that SetUserNamesToUsersFromOtherAttributes takes as input.
                firstLastNameAttributes.Add(attribute);

                if (_reportEnrichUser && options != null)
                {
                    options.ReportLog?.Log(ReportLogType.Information, (!string.IsNullOrWhiteSpace(_protocolPrefix) ? (_protocolPrefix + GROUP__CONVERT_USER_ATTRIBUTES_EXTENDED) : GROUP__CONVERT_USER_ATTRIBUTES_EXTENDED), string.Format(MESSAGE__USER_CREATION_POSTPONED, firstLastName.Groups[REGEX_GROUP_LASTNAME]?.Value ?? "[missing]", firstLastName.Groups[REGEX_GROUP_FIRSTNAME]?.Value ?? "[missing]", firstLastName.Groups[REGEX_GROUP_ABBREVIATION]?.Value ?? "[missing]"), new ReportLogMessageProperty("Classification", "EnrichUser"), new ReportLogMessageProperty("Details", " Source entity is '" + entity.TryGetDebuggingName() + "' if type '" + entity.Type + "' with origin key '" + entity.OriginKey + "'."));
                }

                return;
            }
            else if (!(_userMailAttributes.Contains(attribute.Type) && _userMailRegex.IsMatch(value)))
            {
                // Neither regex matched: the value is cleared unless a user was found by origin
                // key or the system-user rule, or the attribute is one of the base-class mail
                // attribute types holding a value the mail regex accepts.
                if (user == null)
                {
                    attribute.Value = null;
                }
            }
        }
    }
}
