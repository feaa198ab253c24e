/*
 * Turns participant and subscription information from the framework into view models whose
 * responsible person and users are Elements built from proxies with a context token. Each model
 * sets how deeply those elements are resolved: attributes in every case, children and content in
 * none, related items depending on the model and the member.
 */
using System.Linq;
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using System.Collections;

namespace Evvitor.Web.Models
{
    public class ParticipantsInformationModel
    {
        public ParticipantsInformationModel(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken token, ElementParticipantsExtensions.ElementParticipantsInformation information)
        {
            // A null information is rejected with a ParameterException naming the argument and the
            // constructor.
            if (information == null)
            {
                throw new Evvitor.Base.Framework.Exceptions.ParameterException("information", ".ctor");
            }

            // A missing responsible gives a null Responsible rather than an empty element.
            this.Responsible = information.Responsible != null ?
                Element.FromProxy(token, information.Responsible, new ElementSettings()
                {
                    ResolveAttributes = true,
                    ResolveRelated = true,
                    ResolveChildren = false,
                    ResolveContent = false,
                })
                 : null;

            // Users is a deferred query, so FromProxy runs again for each user every time the
            // sequence is enumerated.
            this.Users = information.Users.CheckNull().Select(p => Element.FromProxy(token, p, new ElementSettings()
            {
                ResolveAttributes = true,
                ResolveRelated = true,
                ResolveChildren = false,
                ResolveContent = false,
            }));
        }

        public Element Responsible { get; }

        public IEnumerable<Element> Users { get; }
    }

    public class SubscriptionInformationModel
    {
        public SubscriptionInformationModel(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken token, ElementSubscriptionsExtensions.ElementSubscriptionsInformation information)
        {
            // The default data culture comes from the context carried by the information.
            this.StorageDefaultDataCultureLcid = information.Context.DefaultDataCulture.LCID;

            this.LocalizedElementType = information.LocalizedElementType;

            // The responsible element is resolved without related items, unlike the users below.
            this.Responsible = information.Responsible != null ?
                Element.FromProxy(token, information.Responsible, new ElementSettings()
                {
                    ResolveAttributes = true,
                    ResolveRelated = false,
                    ResolveChildren = false,
                    ResolveContent = false,
                }) : null;

            // Users additionally expand "hasCulture"; this conversion also runs lazily, again on
            // each enumeration.
            this.Users = information.Users.CheckNull().Select(p => Element.FromProxy(token, p, new ElementSettings()
            {
                ResolveAttributes = true,
                ResolveRelated = true,
                ResolveChildren = false,
                ResolveContent = false,
                Expand = new HashSet<string>()
                {
                    "hasCulture",
                },
            }));
        }

        public Dictionary<int, string> LocalizedElementType { get; }

        public Element Responsible { get; }

        public int StorageDefaultDataCultureLcid { get; }

        public IEnumerable<Element> Users { get; }
    }
}
