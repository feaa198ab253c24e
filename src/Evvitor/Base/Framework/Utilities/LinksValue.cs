/*
 * Holds an ordered list of Link entries, adds, updates and removes them, and raises a Links change
 * notification and sets a change flag after each of those edits. Equality, hash code and cloning
 * all work on the XML text produced by Serialize, so any two instances with the same links in the
 * same order compare equal. Deserializing appends to the existing list and accepts XML or JSON
 * text, trying the other format if the first one fails. Links carrying a file protocol key can be
 * turned into download URLs or fetched as bytes, and several files are packed into one zip
 * archive.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// The XmlSerializer's default root name for List&lt;Link&gt; is ArrayOfLink, so this root name
    /// matches the text that Serialize writes.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("ArrayOfLink")]
    [DotNetFrameworkXmlSerializer(false)]
    public sealed class LinksValue : NotifyPropertyChangedBase, ISerializationBehaviour, IObjectChanged,
        IEquatable<LinksValue>, ICloneable
    {
        private readonly List<Link> _links = new List<Link>();
        /// <summary>
        /// Set by every add, update and remove and by the JSON deserialize paths; read and cleared
        /// only through the explicit IObjectChanged members.
        /// </summary>
        private bool _changed;

        [System.Xml.Serialization.XmlElement("Link")]
        public IEnumerable<Link> Links
        {
            get
            {
                // Select hands out an iterator rather than the list itself, so callers cannot cast
                // it back and edit it. Because the iterator is lazy, it also shows links added
                // later.
                return _links.Select(l => l);
            }
        }

        public static LinksValue Create(params Link[] links)
        {
            var result = new LinksValue();
            // The factories fill the list directly, so they raise no notification and leave the
            // change flag false.
            result._links.AddRange(links);

            return result;
        }

        public static LinksValue Create(IEnumerable<Link> links)
        {
            var result = new LinksValue();
            result._links.AddRange(links);

            return result;
        }

        public static bool TryGetFileData(IContext context, Link link, out byte[] fileData, out string contentType, 
            out string name)
        {
            fileData = null;
            contentType = null;
            name = null;

            string locator;
            IFileProtocol fileProtocol;

            // The link's string form is matched against the context's file protocols to find a
            // protocol and a locator. If nothing matches, the method returns false and all outputs
            // stay null.
            if(!FileSystemUtility.TryGetFileProtocol(context.FileProtocols, link.ToString(), out locator, out fileProtocol))
            {
                return false;
            }

            var file = fileProtocol.GetFile(locator);

            if(file == null)
            {
                return false;
            }
            fileData = fileProtocol.GetAsBytes(file.Key);
            contentType = file.ContentType;
            // When the content type is blank, "unknown/unknown" is reported instead.
            if (string.IsNullOrWhiteSpace(contentType))
            {
                contentType = "unknown/unknown";
            }
            name = file.Name;

            // True only when bytes were read. On false, contentType and name may already be set.
            return fileData != null;
        }

        public Link AddLink(string fileProtocolKey, string title, string locator, string mimeType)
        {
            var link = new Link
            {
                FileProtocolKey = fileProtocolKey, Locator = locator, Title = title, MimeType = mimeType
            };
            _links.Add(link);

            Notify(nameof(Links));
            _changed = true;

            return link;
        }

        public Link AddLink<TFileProtocol>(TFileProtocol fileProtocol, string title, string locator, string mimeType)
            where TFileProtocol : IFileProtocol
        {
            // A null protocol gives a null key, the same result as the title-only overload.
            var link = new Link {FileProtocolKey = fileProtocol?.Key, Locator=locator, Title = title, MimeType = mimeType};
            _links.Add(link);

            Notify(nameof(Links));
            _changed = true;

            return link;
        }

        public Link AddLink(string title, string locator = null, string mimeType = null)
        {
            var link = new Link {FileProtocolKey = null, Locator = locator, Title = title, MimeType = mimeType};
            _links.Add(link);

            Notify(nameof(Links));
            _changed = true;

            return link;
        }

        public object Clone()
        {
            var result = new LinksValue();
            // Cloning is a round trip through XML, so the copy shares no Link instances with the
            // original. The XML branch of TryDeserialize leaves the flag unset, so the clone
            // starts unchanged.
            result.Deserialize(Serialize());

            return result;
        }

        public void Deserialize(string serializedValue)
        {
            TryDeserialize(serializedValue);
        }

        public bool Equals(LinksValue other)
        {
            if(other == null)
            {
                return false;
            }
            // Comparing serialized text makes order significant: the same links in a different
            // order are not equal.
            return Serialize().Equals(other.Serialize());
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LinksValue);
        }

        public LinksValue GetAbsoluteLinks(IContext context)
        {
            if(context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // The URL is a template with {protocol} and {locator} placeholders. For example,
            // "/dl/{protocol}/{locator}" with key "db" and locator "42" becomes "/dl/db/42".
            var url = context.EvvitorWebFileProtocolDownloadUrl();
            var result = new LinksValue();
            foreach(var link in Links)
            {
                if(!string.IsNullOrEmpty(link.FileProtocolKey) && !string.IsNullOrEmpty(url))
                {
                    // The new links are added without a protocol key, so the result holds plain
                    // locators only. When the URL is empty, keyed links keep their original
                    // locator but lose their key.
                    result.AddLink(link.Title, url.Replace("{protocol}", link.FileProtocolKey)
                                                  .Replace("{locator}", link.Locator), link.MimeType); 
                }
                else
                {
                    result.AddLink(link.Title, link.Locator, link.MimeType);
                }
            }

            return result;
        }

        public bool GetAsSingleFile(IContext context, out byte[] fileData, out string contentType)
        {
            // This is a lazy query, so it is filtered again on each later use (IsEmpty, One,
            // First, foreach).
            var links = Links.Where(l => !string.IsNullOrWhiteSpace(l.FileProtocolKey));

            if(links.IsEmpty())
            {
                fileData = null;
                contentType = null;

                return false;
            }

            if(links.One())
            {
                string name;
                // With one keyed link, the file is returned as is, not zipped, and its name is
                // discarded.
                if(TryGetFileData(context, links.First(), out fileData, out contentType, out name))
                {
                    return true;
                }
                fileData = null;
                contentType = null;

                return false;
            }

            using(var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the archive is disposed. Disposing the archive
                // before reading ms is what writes out the complete zip.
                using(var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach(var link in links)
                    {
                        byte[] linkFileData;
                        string linkContentType, linkName;
                        
                        // A link whose file cannot be fetched is skipped. The method still returns
                        // true, even if the archive ends up with no entries.
                        if(TryGetFileData(context, link, out linkFileData, out linkContentType, 
                            out linkName))
                        {
                            var entry = archive.CreateEntry(linkName);
                            using(var stream = entry.Open())
                            {
                                stream.Write(linkFileData, 0, linkFileData.Length);
                            }
                        }
                    }
                }
                contentType = MimeTypeUtility.GetMIMEType("zip");
                fileData = ms.ToByteArray();

                return true;
            }
        }

        public override int GetHashCode()
        {
            // The hash is built from the same serialized text as Equals, so equal instances hash
            // alike.
            return Serialize().GetHashCode();
        }

        bool IObjectChanged.IsChanged()
        {
            return _changed;
        }

        void IObjectChanged.Reset()
        {
            _changed = false;
        }

        public bool RemoveLink(string fileProtocolKey, string locator, string title=null)
        {
            // Null and empty count as equal for the key and the locator. A stored link with a null
            // title matches any title argument. With the default null title, only links whose
            // title is null or empty match.
            var link = _links.FirstOrDefault(l => EqualsNullOrEmpty(l.FileProtocolKey, fileProtocolKey)
                                                  && EqualsNullOrEmpty(l.Locator, locator)
                                                  && (l.Title == null || EqualsNullOrEmpty(l.Title, title)));

            // Only the first match is removed. If nothing matches, link is null and Remove returns
            // false, but the notification and the change flag still happen.
            var result = _links.Remove(link);
            Notify(nameof(Links));
            _changed = true;

            return result;
        }

        public string Serialize()
        {
            using(var textWriter = new StringWriter())
            {
                // The list is written with the default XmlSerializer format, including the XML
                // declaration, so the text starts with '<'.
                var serializer = new XmlSerializer(typeof(List<Link>));
                serializer.Serialize(textWriter, _links);

                return textWriter.ToString(); 
            }
        }

        public bool TryDeserialize(string serializedValue)
        {
            // Blank input counts as success and leaves the list untouched.
            if(string.IsNullOrWhiteSpace(serializedValue))
            {
                return true;
            }

            // The first non-whitespace character picks which format to try first.
            var firstChar = serializedValue.FirstOrDefault(c=>!char.IsWhiteSpace(c));

            if(firstChar == '<') //xml format
            {
                try
                {
                    using(TextReader textReader = new StringReader(serializedValue.Trim()))
                    {
                        var deserializer = new XmlSerializer(typeof(List<Link>));
                        // Results are appended, never replacing existing links. This XML path
                        // raises no notification and leaves the change flag alone, unlike the JSON
                        // paths.
                        _links.AddRange(deserializer.Deserialize(textReader) as List<Link>);
                    }
                }
                catch (Exception ex)
                {
                    // If XML parsing fails, the same text is retried as JSON. Only when both fail
                    // are both exceptions logged and false returned.
                    try
                    {
                        //legacy json format
                        _links.AddRange(JsonConvert.DeserializeObject<List<Link>>(serializedValue));

                        Notify(nameof(Links));
                        _changed = true;
                    }
                    catch(Exception ex2)
                    {
                        LoggingUtility.LogException(ex, exceptionInfo: "serialized links value " + serializedValue + " could not be deserilized.");
                        LoggingUtility.LogException(ex2, exceptionInfo: "serialized links value " + serializedValue + " could not be deserilized.");

                        return false;
                    }
                }
            } 
            else
            {
                try
                {
                    //legacy json format
                    _links.AddRange(JsonConvert.DeserializeObject<List<Link>>(serializedValue));

                    Notify(nameof(Links));
                    _changed = true;
                }
                catch(Exception ex)
                {
                    // If JSON fails, the text is retried as XML, without trimming.
                    try
                    {
                        using (TextReader textReader = new StringReader(serializedValue))
                        {
                            var deserializer = new XmlSerializer(typeof(List<Link>));
                            _links.AddRange(deserializer.Deserialize(textReader) as List<Link>);
                        }
                    }
                    catch(Exception ex2)
                    {
                        LoggingUtility.LogException(ex2, exceptionInfo: "serialized links value " + serializedValue +
                                                                 " could not be deserilized.");
                        LoggingUtility.LogException(ex, exceptionInfo: "serialized links value " + serializedValue +
                                                                 " could not be deserilized.");

                        return false;
                    }
                }
            }

            return true;
        }

        public bool UpdateLink(Link link, Func<Link, Link> function)
        {
            // The lookup uses Link's own equality, so the first entry equal to the argument is
            // replaced at its position by whatever the function returns. A missing link or a null
            // function returns false with no change.
            if(_links.Contains(link) && function != null)
            {
                var index = _links.IndexOf(link);
                link = function(link);
                _links[index] = link;

                Notify(nameof(Links));
                _changed = true;

                return true;
            }
            return false;
        }

        private bool EqualsNullOrEmpty(string a, string b)
        {
            // For example, null and "" count as equal here, but "a" and "A" do not.
            return (a == b) || (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b));
        }
    }
}
