using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    /// <summary>
    /// Turns the text attributes that name users (AML brings them as plain text) into links to
    /// users of the configured user type. A login-like value is matched against the users by
    /// origin key or name, or creates a user; a "last name, first name (abbreviation)" value is
    /// postponed and resolved after all login names. The mail attribute mapped to a user
    /// attribute type gives the user's mail address.
    /// Settings: UserType, UserAttributeTypes (list), MailAttributeTypes (list of
    /// "user attribute type:mail attribute type").
    /// </summary>
    public class ConvertUserAttributesOperation : CustomOperationBase
    {
        protected const string MAIL_ATTR_TYPE = "ATX_PROFILE_EMAIL";
        protected const string FIRST_NAME_ATTR_TYPE = "ATX_FIRST_NAME";
        protected const string LAST_NAME_ATTR_TYPE = "ATX_LAST_NAME";

        /// <summary>
        /// "Doe, Jane (JD)", "Doe, Jane", "Doe (JD)" or "Doe Jane".
        /// </summary>
        protected readonly Regex _firstLastNameRegex = new Regex(@"^(?<lastname>[^,()]+?)\s*(?:,\s*(?<firstname>[^,()]+?))?\s*(?:\((?<abbreviation>[^()]+)\))?$", RegexOptions.Compiled);

        /// <summary>
        /// A login name: no blanks, commas or brackets ("jdoe", "DOMAIN\jdoe", "jane.doe@mail.example").
        /// </summary>
        protected readonly Regex _userNameRegex = new Regex(@"^[\w.\-\\@]+$", RegexOptions.Compiled);

        protected readonly Regex _userMailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        /// <summary>
        /// The mail attribute types of the mapping; their values are no user names.
        /// </summary>
        protected readonly HashSet<string> _userMailAttributes;

        private readonly string _userType;
        private readonly List<string> _userAttributeTypes;
        private readonly Dictionary<string, string> _mailTypeMapping;

        public ConvertUserAttributesOperation(OperationSetting settings)
            : this((SettingsBase)settings)
        {
        }

        public ConvertUserAttributesOperation(AmlOperationSetting settings)
            : this((SettingsBase)settings)
        {
        }

        private ConvertUserAttributesOperation(SettingsBase settings)
        {
            _userType = settings != null && settings.TryGetValue("UserType", out KeyValueSetting setting) ? setting.Value ?? string.Empty : string.Empty;
            _userAttributeTypes = settings != null && settings.TryGetValue("UserAttributeTypes", out setting) ? setting.SplitValueToHashSet().ToList() : new List<string>();
            _mailTypeMapping = new Dictionary<string, string>();
            if (settings != null && settings.TryGetValue("MailAttributeTypes", out setting))
            {
                foreach (string pair in setting.SplitValueToHashSet())
                {
                    string[] types = pair.Split(':');
                    if (types.Length == 2) _mailTypeMapping[types[0]] = types[1];
                }
            }
            _userMailAttributes = new HashSet<string>(_mailTypeMapping.Values);
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            return Convert(storage, storage.GetAllEntities().Where(e => !(e is IUser)).ToList(), options);
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            return entity != null && Convert(entity.Storage, new[] { entity }, options);
        }

        /// <summary>
        /// Login names are resolved first, so the postponed first/last names can be recognized
        /// among the users they created.
        /// </summary>
        private bool Convert(IStorage storage, IEnumerable<IEntity> entities, ConverterOptions options)
        {
            List<IUser> users = storage.FindEntities<IUser>().Where(u => _userType.Equals(u.Type ?? string.Empty)).ToList();
            List<IAttribute> firstLastNameAttributes = new List<IAttribute>();

            CreateUsersFromUserAttributeTypes(storage, _userType, _userAttributeTypes, _mailTypeMapping, entities, firstLastNameAttributes, options, users);
            SetUserNamesToUsersFromOtherAttributes(storage, _userType, firstLastNameAttributes, options, users);
            return true;
        }

        protected virtual IUser CreateUser(IStorage context, string userType, string username, ConverterOptions options)
        {
            IUser user = context.CreateTransientUser(username);
            user.Type = userType;
            context.StoreWithDependencies(user);
            return user;
        }

        protected virtual void CreateUsersFromUserAttributeTypes(IStorage context, string userType, List<string> attributeTypes, Dictionary<string, string> mailTypeMapping, IEnumerable<IEntity> entities, List<IAttribute> firstLastNameAttributes, ConverterOptions options, List<IUser> users)
        {
            if (attributeTypes.Count == 0) return;

            foreach (IEntity entity in entities)
            {
                foreach (IAttribute attribute in entity.GetAttributes(attributeTypes).ToList())
                {
                    string value = attribute.Value?.ToString().Trim();
                    if (string.IsNullOrWhiteSpace(value)) continue;

                    SubCreateUserFromUserAttributeType(context, userType, mailTypeMapping, firstLastNameAttributes, options, users, entity, attribute, value);
                }
            }
        }

        /// <summary>
        /// A postponed name is recognized by the whole name or by its first and last name among
        /// the users, or creates a user; the user gets the parsed names where it has none.
        /// </summary>
        protected virtual void SetUserNamesToUsersFromOtherAttributes(IStorage context, string userType, List<IAttribute> firstLastNameAttributes, ConverterOptions options, List<IUser> users)
        {
            foreach (IAttribute attribute in firstLastNameAttributes.ToList())
            {
                Match firstLastName = _firstLastNameRegex.Match(attribute.Value?.ToString().Trim() ?? string.Empty);
                if (!firstLastName.Success)
                {
                    attribute.Value = null;
                    continue;
                }

                string firstName = firstLastName.Groups["firstname"].Value;
                string lastName = firstLastName.Groups["lastname"].Value;

                IUser user = users.FirstOrDefault(x => x.Name.Equals(firstLastName.Value, StringComparison.InvariantCultureIgnoreCase))
                    ?? users.FirstOrDefault(x => !string.IsNullOrWhiteSpace(firstName) && x.Name.Contains(firstName) && x.Name.Contains(lastName));
                if (user == null)
                {
                    user = CreateUser(context, userType, firstLastName.Value, options);
                    if (user == null) continue;
                    users.Add(user);
                }

                user.SetAttributeValue(LAST_NAME_ATTR_TYPE, user.GetAttributeValue(LAST_NAME_ATTR_TYPE, CultureInfo.InvariantCulture) ?? lastName);
                if (!string.IsNullOrWhiteSpace(firstName))
                {
                    user.SetAttributeValue(FIRST_NAME_ATTR_TYPE, user.GetAttributeValue(FIRST_NAME_ATTR_TYPE, CultureInfo.InvariantCulture) ?? firstName);
                }

                LinkUser(attribute.Entity, attribute, user);
                firstLastNameAttributes.Remove(attribute);
            }
        }

        /// <summary>
        /// Resolves a login name (or a user's origin key) at once and postpones a first/last name;
        /// any other value is cleared.
        /// </summary>
        protected virtual void SubCreateUserFromUserAttributeType(IStorage context, string userType, Dictionary<string, string> mailTypeMapping, List<IAttribute> firstLastNameAttributes, ConverterOptions options, List<IUser> users, IEntity entity, IAttribute attribute, string value)
        {
            IUser user = users.FirstOrDefault(u => u.OriginKey == value);

            if (user == null && _userNameRegex.IsMatch(value))
            {
                user = users.FirstOrDefault(x => x.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase));
                if (user == null)
                {
                    user = CreateUser(context, userType, value, options);
                    if (user != null) users.Add(user);
                }
            }

            if (user == null)
            {
                if (_firstLastNameRegex.IsMatch(value)) firstLastNameAttributes.Add(attribute);
                else attribute.Value = null;
                return;
            }

            if (mailTypeMapping.TryGetValue(attribute.Type, out string mailType))
            {
                string mail = entity.GetAttribute(mailType, CultureInfo.InvariantCulture)?.Value?.ToString();
                if (!string.IsNullOrEmpty(mail) && _userMailRegex.IsMatch(mail))
                {
                    user.SetAttributeValue(MAIL_ATTR_TYPE, mail);
                }
            }

            LinkUser(entity, attribute, user);
        }

        /// <summary>
        /// The name text gives way to the user's origin key, added to the keys the attribute
        /// already links.
        /// </summary>
        private static void LinkUser(IEntity entity, IAttribute attribute, IUser user)
        {
            entity.SetAttributeValue(attribute.Type, attribute.Culture, null);
            List<string> originKeys = new List<string>(RelatedEntitiesContext.GetOriginKeys(entity, attribute.Type, attribute.Culture));
            originKeys.Add(user.EnsureOriginKey().OriginKey);
            RelatedEntitiesContext.SetOriginKeys(entity, attribute.Type, attribute.Culture, originKeys.ToArray());
        }
    }
}
