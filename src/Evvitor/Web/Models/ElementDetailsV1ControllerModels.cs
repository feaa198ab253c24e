/*
 * Builds the JSON view models for an element's details: a reason for revision, file attachments
 * from the viewer-links attribute, and, for diagrams, one TaskInfo per function item found among
 * its shapes. DetailsModel's constructor does all the reading; each TaskInfo then gathers its
 * roles, inputs and outputs, and applications through ElementParticipantsExtensions. Tasks,
 * Attachments and the related-element lists are lazy LINQ sequences, so proxies are queried when
 * the sequences are enumerated, such as during serialization, not at construction. The
 * ShouldSerialize methods follow the Newtonsoft.Json convention and leave null or empty
 * collections out of the output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Web.Models
{
    public static class ElementDetailsV1ControllerModels
    {
        public class AttachmentInfo
        {
            public AttachmentInfo(Link link, CultureInfo culture, string evvitorBaseUrl)
            {
                string key = !string.IsNullOrEmpty(link.FileProtocolKey) ? link.FileProtocolKey + "_" + link.Locator : link.Title;
                string url = !string.IsNullOrEmpty(link.FileProtocolKey) ? string.Format("{0}/viewer/{1}/BasePlugin/File/GetFile/{2}.{3}.html", evvitorBaseUrl, culture.LCID, link.Locator, link.FileProtocolKey) : link.Locator;

                this.Key = key;
                this.Name = link.Title;
                this.Url = url;
                // The file type is the URL's extension without its dot, so protocol-key links
                // always report "html", a locator "report.pdf" gives "pdf", and a URL with no
                // extension gives null.
                var extension = Path.GetExtension(url);
                this.FileType = !string.IsNullOrEmpty(extension) ? extension.Substring(1) : null;
            }

            public string FileType { get; private set; }
            public string Key { get; private set; }
            public string Name { get; private set; }
            public string Url { get; private set; }
        }

        public class DetailsModel
        {
            /// <summary>
            /// Empty defaults mean the early returns in the constructor still leave non-null
            /// collections, which the ShouldSerialize methods then omit.
            /// </summary>
            public IEnumerable<AttachmentInfo> Attachments { get; } = Enumerable.Empty<AttachmentInfo>();
            public string ReasonForRevision { get; set; } = String.Empty;
            public IEnumerable<TaskInfo> Tasks { get; } = Enumerable.Empty<TaskInfo>();

            public DetailsModel(ContextToken token, Base.Framework.IEntity entity, CultureInfo culture, string evvitorBaseUrl)
            {
                if (token == null)
                {
                    throw new ParameterException(nameof(token), ".ctor");
                }

                if (entity == null)
                {
                    throw new ParameterException(nameof(entity), ".ctor");
                }

                if (culture == null)
                {
                    throw new ParameterException(nameof(culture), ".ctor");
                }

                var diagram = entity as IDiagram;
                // An element that is neither a diagram nor able to hold viewer links keeps all the
                // defaults.
                var hasViewerLinks = StorageUtility.IsAttributePossible(entity, "ATX_VIEWER_LINKS");
                if (diagram == null && !hasViewerLinks)
                {
                    return;
                }

                // A diagram without the viewer-links attribute still falls through to the
                // attribute reads below.
                if (diagram != null)
                {
                    var shapes = diagram.GetShapes().ToList<IShape>();
                    // Sorting first makes the task order follow the sorter's order of the
                    // diagram's shapes, not the order GetShapes returns.
                    shapes.Sort(new DiagramShapesSorter(shapes, true, false, null));
                    // Only shape items of type OT_FUNC become tasks, each wrapped in a proxy for
                    // the token's context.
                    this.Tasks = shapes
                        .Select(s => s.Item)
                        .CheckNull<IItem>()
                        .Where(i => i.Type == "OT_FUNC")
                        .Select(i => new TaskInfo(ProxyBase.Get(token.Context, i), culture));
                }

                this.ReasonForRevision = StorageUtility.GetAttributeValue<string>(entity, "ATX_REASON_FOR_REVISION", CultureInfo.InvariantCulture);
                var links = StorageUtility.GetAttributeValue<LinksValue>(entity, "ATX_VIEWER_LINKS", CultureInfo.InvariantCulture);
                // With no links value, Attachments stays empty while ReasonForRevision keeps what
                // was just read.
                if (links == null)
                {
                    return;
                }

                this.Attachments = links.Links.Select(l => new AttachmentInfo(l, culture, evvitorBaseUrl));
            }

            public bool ShouldSerializeAttachments() => this.Attachments?.IsNotEmpty() ?? false;
            public bool ShouldSerializeTasks() => this.Tasks?.IsNotEmpty() ?? false;

            public class RelatedElementInfo
            {
                public RelatedElementInfo(ProxyBase proxy, CultureInfo culture, string shortKey = null)
                {
                    if (proxy == null)
                    {
                        throw new ParameterException(nameof(proxy), ".ctor");
                    }

                    if (culture == null)
                    {
                        throw new ParameterException(nameof(culture), ".ctor");
                    }

                    this.Id = proxy.Id;
                    // The group's short key prefixes the name; shortKey "R" and name "Manager"
                    // give "(R) Manager".
                    this.Name = !string.IsNullOrEmpty(shortKey) ? "(" + shortKey + ") " + proxy.GetName(null, true, culture) : proxy.GetName(null, true, culture);
                }

                public string Id { get; private set; }
                public string Name { get; private set; }
            }

            /// <summary>
            /// Pairs the proxies of one relation group with that group's short key, so names can be
            /// prefixed per group.
            /// </summary>
            public class RelatedElements
            {
                public RelatedElements(IEnumerable<ProxyBase> proxies, string shortKey)
                {
                    this.Proxies = proxies;
                    this.ShortKey = shortKey;
                }

                public IEnumerable<ProxyBase> Proxies { get; private set; }
                public string ShortKey { get; private set; }
            }

            public class TaskInfo
            {
                public TaskInfo(ProxyBase taskProxy, CultureInfo culture)
                {
                    if (taskProxy == null)
                    {
                        throw new ParameterException(nameof(taskProxy), ".ctor");
                    }

                    // A proxy that is not a function yields a TaskInfo whose properties are all
                    // null; the collections are then omitted from serialization.
                    if (taskProxy.PrimaryEntity.Type != "OT_FUNC")
                    {
                        return;
                    }

                    this.Id = taskProxy.OriginKey;
                    this.Name = taskProxy.GetName(null, true, culture);
                    this.Description = StorageUtility.GetAttributeValue<string>(taskProxy.PrimaryEntity, "AT_DESC", culture);

                    // Six role relation groups are read from the "Processes" facet's "Detail"
                    // view, each with its own short key.
                    var roles = this.GetRelatedElements(taskProxy, "Processes", "Detail", "Executes_ProcessStepToRole");
                    var aRoles = this.GetRelatedElements(taskProxy, "Processes", "Detail", "ExecutesAlternative_ProcessStepToRole");
                    var rRoles = this.GetRelatedElements(taskProxy, "Processes", "Detail", "Responsible_ProcessStepToRole");
                    var sRoles = this.GetRelatedElements(taskProxy, "Processes", "Detail", "Supported_ProcessStepToRole");
                    var cRoles = this.GetRelatedElements(taskProxy, "Processes", "Detail", "Contributes_ProcessStepToRole");
                    var iRoles = this.GetRelatedElements(taskProxy, "Processes", "Detail", "MustBeInformed_ProcessStepToRole");
                    // Union compares the RelatedElementInfo objects by reference, as the class
                    // defines no equality, so a role found in two groups appears once per group,
                    // each with that group's prefix.
                    this.Roles = this.GetRelatedElementInfos(roles, culture)
                        .Union(this.GetRelatedElementInfos(aRoles, culture))
                        .Union(this.GetRelatedElementInfos(rRoles, culture))
                        .Union(this.GetRelatedElementInfos(sRoles, culture))
                        .Union(this.GetRelatedElementInfos(cRoles, culture))
                        .Union(this.GetRelatedElementInfos(iRoles, culture));

                    // Inputs, outputs and applications are listed without a short-key prefix,
                    // because they are built straight from the proxies.
                    var inputs = this.GetRelatedElements(taskProxy, "Processes", "Detail", "HasInput").Proxies;
                    var outputs = this.GetRelatedElements(taskProxy, "Processes", "Detail", "HasOutput").Proxies;
                    this.InputsOutputs = inputs.Union(outputs).Select(p => new RelatedElementInfo(p, culture));

                    var systems = this.GetRelatedElements(taskProxy, "Processes", "Detail", "Systems").Proxies;
                    var systemsInput = this.GetRelatedElements(taskProxy, "Processes", "Detail", "SecondarySystemsInput").Proxies;
                    var systemsOutput = this.GetRelatedElements(taskProxy, "Processes", "Detail", "SecondarySystemsOutput").Proxies;
                    this.Applications = systems.Union(systemsInput).Union(systemsOutput).Select(p => new RelatedElementInfo(p, culture));
                }

                public IEnumerable<RelatedElementInfo> Applications { get; }
                public string Description { get; }
                public string Id { get; private set; }
                public IEnumerable<RelatedElementInfo> InputsOutputs { get; }
                public string Name { get; }
                public IEnumerable<RelatedElementInfo> Roles { get; }

                public bool ShouldSerializeApplications() => this.Applications?.IsNotEmpty() ?? false;
                public bool ShouldSerializeInputsOutputs() => this.InputsOutputs?.IsNotEmpty() ?? false;
                public bool ShouldSerializeRoles() => this.Roles?.IsNotEmpty() ?? false;

                /// <summary>
                /// Being an iterator, this runs only when the Roles sequence is enumerated.
                /// </summary>
                private IEnumerable<RelatedElementInfo> GetRelatedElementInfos(RelatedElements relatedElements, CultureInfo culture)
                {
                    foreach (var proxy in relatedElements.Proxies.CheckNull<ProxyBase>())
                    {
                        yield return new RelatedElementInfo(proxy, culture, relatedElements.ShortKey);
                    }
                }

                private RelatedElements GetRelatedElements(ProxyBase proxy, string facetName, string facetViewKey, string groupKey)
                {
                    // The helper returns the group's short key through its out parameter, and
                    // RelatedElements keeps it together with the proxies.
                    var entities = ElementParticipantsExtensions.GetRelatedElements(proxy, facetName, facetViewKey, groupKey, out string shortKey);
                    return new RelatedElements(entities.CheckNull<ProxyBase>(), shortKey);
                }
            }
        }
    }
}
