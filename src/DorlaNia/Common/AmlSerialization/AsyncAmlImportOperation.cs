/*
 * Imports one AML XML file into an IStorage on a dedicated thread that the constructor starts, and
 * reports the outcome through AsyncWaitHandle, IsCompleted and an optional callback. Run calls
 * DoImport, which reads the file with a DTD-validating XmlReader inside one transaction and hands
 * each element to a Read* method that gets its own ReadSubtree reader. Those methods create
 * transient entities, record each element id against the new primary key, and queue the entities
 * in deferred lists instead of storing them. References between elements are kept as id strings
 * and resolved only after the whole AML element is read, just before the deferred lists are stored
 * kind by kind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Evvitor.Plugin.AmlSerialization.Properties;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace DorlaNia.Common.AmlSerialization
{
	/// <summary>
	/// Single-use operation: the constructor launches the import, and the fields below are filled
	/// and consumed by that one run on the import thread.
	/// </summary>
	internal sealed class AsyncAmlImportOperation: IAsyncOperation
	{
		/// <summary>
		/// Invoked on a thread-pool thread after the import ends, with this operation as its
		/// argument; may be null, in which case nothing is queued.
		/// </summary>
		readonly AsyncCallback _callback;
		/// <summary>
		/// Source of the ImportFilePath setting read by DoImport.
		/// </summary>
		readonly SettingsSection _configuration;
		readonly ContextToken _contextToken;
		/// <summary>
		/// Deferred storage queues, one per entity kind. The StoreEntity overloads, StoreAttribute
		/// and StoreAttributeDisplay fill them while parsing, and StoreAllDeferStoredStorables
		/// flushes them in a fixed order once all references are resolved.
		/// </summary>
		readonly List< IStorable > _deferStoredAttributeDisplays;
		readonly List< IStorable > _deferStoredDiagrams;
		readonly List< IStorable > _deferStoredFolders;
		readonly List< IStorable > _deferStoredItems;
		readonly List< IStorable > _deferStoredShapes;
		/// <summary>
		/// Import thread; its body is Run, and it is started at the end of the constructor.
		/// </summary>
		readonly Thread _thread;
		/// <summary>
		/// Transient CXN item given to every connection shape as a placeholder until
		/// ResolveShapeItems swaps in the mapped definition.
		/// </summary>
		readonly IItem _unresolvedCxnDef;

		/// <summary>
		/// Connection item key mapped to the AML id of its target object definition; filled by
		/// ReadCxnDef and consumed by ResolveTargetItems.
		/// </summary>
		readonly Dictionary< IPrimaryKey, string > _unresolvedTargetItems;
		/// <summary>
		/// Per-tag element counts, keyed by element name or by "aml:ignore:" plus the name for
		/// skipped elements; printed by TraceCounters after the transaction.
		/// </summary>
		Dictionary< string, long > _counters;
		/// <summary>
		/// Running totals of Group, Model and ObjDef elements that are used to throttle progress
		/// messages; DoImport resets them to zero before reading.
		/// </summary>
		long _countXmlGroupNodes;
		long _countXmlModelNodes;
		long _countXmlObjDefNodes;
		/// <summary>
		/// Progress throttle derived from file size in DoImport; kept at least 1 so the modulo
		/// tests in ReadAml and ReadGroup never divide by zero.
		/// </summary>
		long _countXmlTraceDivider                                                                      = 1;
		/// <summary>
		/// Lazily filled cache behind DataCultures.
		/// </summary>
		List< CultureInfo > _dataCultures;
		/// <summary>
		/// Shared transient GFX item assigned to every GfxObj shape; no resolve step ever replaces
		/// it.
		/// </summary>
		IItem _defaultGfxObjItem;
		List< IStorable > _deferStoredAttributes;
		List< IStorable > _deferStoredOtherEntities;
		/// <summary>
		/// AML element id mapped to the primary key of the entity created for it. Entries are added
		/// with Dictionary.Add, so a repeated or null id throws and aborts the import.
		/// </summary>
		Dictionary< string, IPrimaryKey > _elementIdMap;
		/// <summary>
		/// Set after the first Language element, so ReadLanguage prints its header line only once
		/// and warns only about the first language.
		/// </summary>
		bool _firstLanguageLogged;
		IMethod _method;
		/// <summary>
		/// Origin keys already queued for storage in this run; StoreEntity replaces a key that
		/// repeats.
		/// </summary>
		HashSet< string > _originKeys                                                                   = new HashSet< string >();
		/// <summary>
		/// Total bytes pulled through the progress stream, accumulated by TrackStreamProgress.
		/// </summary>
		int _numberOfBytesAlreadyRead;
		PluginOptions _pluginOptions;
		/// <summary>
		/// Item key mapped to the AML ids of its linked models; filled by ReadObjDef and
		/// ReadCxnDef, consumed by ResolveItemLinks.
		/// </summary>
		Dictionary< IPrimaryKey, string[] > _unresolvedItemLinks;
		/// <summary>
		/// Transient OBJ item given to every object shape as a placeholder until ResolveShapeItems
		/// replaces it.
		/// </summary>
		IItem _unresolvedObjDef;
		/// <summary>
		/// Shape key mapped to the AML id of the definition the shape shows; filled by ReadObjOcc
		/// and ReadCxnOcc.
		/// </summary>
		Dictionary< IPrimaryKey, string > _unresolvedShapeItems;
		/// <summary>
		/// Connection shape key mapped to the AML id of its target object occurrence; consumed by
		/// ResolveTargetShapes.
		/// </summary>
		Dictionary< IPrimaryKey, string > _unresolvedTargetShapes;
		/// <summary>
		/// Manual-reset event, signaled once at the end of Run and left signaled so later waiters
		/// return at once.
		/// </summary>
		ManualResetEvent _waitHandle;
		/// <summary>
		/// Line info of the active XmlReader, or null when the reader does not implement
		/// IXmlLineInfo; read by GetCurrentLineNumber.
		/// </summary>
		IXmlLineInfo _xmlLineInfo;

		/// <summary>
		/// Captures the inputs, creates empty maps and queues, builds the three placeholder items
		/// from storage, and only then starts the thread, so every field Run touches is set before
		/// Start. storage must be non-null because the placeholders are created from it here.
		/// </summary>
		internal AsyncAmlImportOperation( ContextToken contextToken, SettingsSection configuration,
										  IStorage storage, PluginOptions pluginOptions, AsyncCallback callback,
										  object state )
		{
			_contextToken   = contextToken;
			_configuration  = configuration;
			Storage         = storage;
			_pluginOptions  = pluginOptions;
			_callback       = callback;
			AsyncState      = state;
			// Method definition whose AttributeTypes table ReadAttrValue uses to convert attribute
			// values by type.
			_method         = _contextToken.Context.Method;

			CompletedSuccessfully = false;
			CatchedException      = null;
			IsCompleted           = false;
			_waitHandle           = new ManualResetEvent( false );

			_elementIdMap            = new Dictionary< string, IPrimaryKey >();
			_unresolvedItemLinks     = new Dictionary< IPrimaryKey, string[] >();
			_unresolvedShapeItems    = new Dictionary< IPrimaryKey, string >();
			_unresolvedTargetItems   = new Dictionary< IPrimaryKey, string >();
			_unresolvedTargetShapes  = new Dictionary< IPrimaryKey, string >();
			_counters                = new Dictionary< string, long >();
			_deferStoredOtherEntities  = new List< IStorable >();
			_deferStoredFolders        = new List< IStorable >();
			_deferStoredDiagrams       = new List< IStorable >();
			_deferStoredItems          = new List< IStorable >();
			_deferStoredShapes         = new List< IStorable >();
			_deferStoredAttributes       = new List< IStorable >();
			_deferStoredAttributeDisplays = new List< IStorable >();
			// Placeholder items are transient and never queued, so they only exist to satisfy
			// shape references until resolution.
			_unresolvedObjDef       = Storage.CreateTransientItem( ItemKind.OBJ );
			_unresolvedCxnDef       = Storage.CreateTransientItem( ItemKind.CXN );
			_defaultGfxObjItem      = Storage.CreateTransientItem( ItemKind.GFX );
			_xmlLineInfo            = null;
			_numberOfBytesAlreadyRead = 0;

			// The thread is created and started last, after all state above has been initialised.
			_thread = ThreadManager.CreateThread( default( ThreadManager.RelationFlags ), Run,
												  "EVVITOR: IMPORT: AML" );
			_thread.Start();
		}

		public object                      AsyncState { get; }
		public WaitHandle                  AsyncWaitHandle          => _waitHandle;
		public bool                        CompletedSynchronously   => false;
		/// <summary>
		/// Snapshot of the context's data cultures taken on first use; later changes to the
		/// context's cultures are not seen by this run.
		/// </summary>
		public List< CultureInfo >         DataCultures
		{
			get
			{
				if ( _dataCultures == null )
				{
					_dataCultures = _contextToken.Context.DataCultures.ToList();
				}
				return _dataCultures;
			}
		}
		public bool                        IsCompleted { get; private set; }
		internal AmlUtility.AmlVersion      AmlVersion { get; private set; }
		internal Exception                 CatchedException { get; private set; }
		internal bool                      CompletedSuccessfully { get; private set; }
		internal IStorage                  Storage { get; private set; }

		/// <summary>
		/// Cancellation is not supported; callers can only wait for completion or failure.
		/// </summary>
		public void Abort()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Increments the count for a tag, creating the entry at zero first; the first
		/// &lt;ObjDef&gt; therefore yields ObjDef = 1.
		/// </summary>
		void Count( string tagName )
		{
			if ( !_counters.ContainsKey( tagName ) )
			{
				_counters.Add( tagName, 0 );
			}
			_counters[ tagName ]++;
		}

		/// <summary>
		/// Returns true only when an AML element was found and fully processed. All reading,
		/// resolving and storing happen inside one TransactionScope; an exception leaves before
		/// Commit and is caught by Run. A file without an AML element still commits and returns
		/// false.
		/// </summary>
		bool DoImport()
		{
			bool successFlag = false;

			// File-system access comes from the current context's behaviours; it is used only to
			// open the import file below.
			IFileSystemBehaviour fileSystemBehaviour =
				ServiceLocator.Current.GetService< IContextService >()?.Current?.Behaviours?.FileSystemBehaviour;
			TraceInformation( Resources.StartingImportInformation );
			LogEvvitorLanguages();

			using ( TransactionScope transactionScope = new TransactionScope( Storage ) )
			{
				// build the xml reader settings
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.ValidationType    = ValidationType.DTD;
				settings.DtdProcessing     = DtdProcessing.Parse;
				settings.XmlResolver       = new AmlDtdResolver();
				settings.CloseInput        = true;

				// get the paths of the received files
				Setting setting = _configuration.Settings.GetSetting( "ImportFilePath" );
				string filePath = string.Empty;
				// Only the first decoded path is used; if the setting decodes to no paths,
				// filePath stays the empty string.
				foreach ( object receivedFilePath in SettingType.DecodeFilePaths( setting.Value, false ) )
				{
					filePath = ( string )receivedFilePath;
					break;
				}
				TraceInformation( Resources.ArisXmlFileInformation, filePath );

				// Per-run state is reset here, before the file is opened, so progress counts start
				// at zero.
				_firstLanguageLogged = false;
				_countXmlGroupNodes = 0;
				_countXmlModelNodes = 0;
				_countXmlObjDefNodes = 0;

				// open the stream to the given resource
				using ( Stream stream = fileSystemBehaviour.Open( filePath ) )
				{
					// Divider is the file length in bytes over 100,000, at least 1. A
					// 50,000,000-byte file gives 500: ObjDef progress every 500 definitions, Model
					// every 5, Group every 1; any file below 100,000 bytes gives 1, logging every
					// node.
					_countXmlTraceDivider = Math.Max( 1, (stream.Length / 100000) );
					// The wrapper stream reports the number of bytes each read returns to
					// TrackStreamProgress.
					using ( AmlImportStream progressWatchStream =
							new AmlImportStream( stream, TrackStreamProgress ) )
						using ( XmlReader xmlReader = XmlReader.Create( progressWatchStream, settings ) )
						{
							// we keep the current xml line informations to give some hint on import exceptions
							_xmlLineInfo = xmlReader as IXmlLineInfo;

							// read the xml
							while ( xmlReader.Read() )
							{
								// Each AML element encountered by the outer loop is read
								// completely and then resolved and stored before the loop
								// continues.
								if ( xmlReader.NodeType == XmlNodeType.Element &&
									 xmlReader.Name == "AML" )
								{
									ReadAml( xmlReader.ReadSubtree() );

									// handled so far unresolved dependent data
									ResolveItemLinks();
									// Resolution runs only after the whole AML subtree is read,
									// because an occurrence or connection may refer to an element
									// that appears later in the file.
									ResolveShapeItems();
									ResolveTargetItems();
									ResolveTargetShapes();
									// Storing comes after all four resolve steps so entities are
									// persisted with their final references; each resolve map and
									// deferred list is cleared, so a further AML element starts
									// from empty queues.
									StoreAllDeferStoredStorables();

									successFlag = true;
								}
							}
						}
				}

				// commit transaction
				transactionScope.Commit();
			}

			// log import result
			TraceCounters();
			// The outcome is logged after the transaction scope is left, whether or not an AML
			// element was found.
			if ( successFlag )
			{
				TraceInformation( Resources.ImportSuccessInformation );
			}
			else
			{
				TraceInformation( Resources.ImportFailureInformation );
			}

			return successFlag;
		}

		/// <summary>
		/// Returns the reader's current line, or -1 when no reader is active or it carries no line
		/// information.
		/// </summary>
		int GetCurrentLineNumber()
		{
			IXmlLineInfo lineInfo = _xmlLineInfo;
			if ( lineInfo != null &&
				 lineInfo.HasLineInfo() )
			{
				return lineInfo.LineNumber;
			}
			return -1;
		}

		/// <summary>
		/// Returns null both for a null id and for an id never mapped. Callers that call Load on
		/// the result need the id to be mapped already; in the Resolve* methods a missing mapping
		/// surfaces as an exception that is wrapped and rethrown.
		/// </summary>
		IPrimaryKey GetElementIdMapping( string elementId )
		{
			if ( elementId == null )
			{
				return null;
			}
			if ( _elementIdMap.ContainsKey( elementId ) )
			{
				return _elementIdMap[ elementId ];
			}
			return null;
		}

		/// <summary>
		/// Returns the entity's existing attribute for this type and culture; otherwise creates a
		/// transient one and queues it for deferred storage.
		/// </summary>
		IAttribute GetOrCreateAttribute( IEntity entity, string type, CultureInfo culture )
		{
			IAttribute resultAttribute = entity.GetAttribute( type, culture );
			if ( resultAttribute == null )
			{
				resultAttribute = Storage.CreateTransientAttribute( entity, type, culture );
				StoreAttribute( resultAttribute, true );
			}
			return resultAttribute;
		}

		/// <summary>
		/// Moves onto the element, counts it as "aml:ignore:" plus its name, and disposes the
		/// reader, which leaves the parent reader on the element's end without reading its content.
		/// An unknown &lt;Foo&gt; adds one to aml:ignore:Foo. The reader passed in must not have
		/// been read yet.
		/// </summary>
		void IgnoreSubtree( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				Count( $"aml:ignore:{subtreeReader.Name}" );
			}
		}

		/// <summary>
		/// Lists the host's data cultures by LCID and name before the file is read, so the Language
		/// entries traced later can be compared against them.
		/// </summary>
		void LogEvvitorLanguages()
		{
			TraceInformation( "Cultures defined in Evvitor:" );
			foreach ( CultureInfo culture in DataCultures )
			{
				TraceInformation(
					" - " + culture.LCID + " (" + culture.Name + ")" );
			}
		}

		/// <summary>
		/// Dictionary.Add throws on a duplicate or null id, which aborts the whole import.
		/// </summary>
		void MapElementId( string elementId, IPrimaryKey primaryKey )
		{
			_elementIdMap.Add( elementId, primaryKey );
		}

		/// <summary>
		/// Keys are fresh primary keys of newly created entities, so each is added once per import.
		/// </summary>
		void MapUnresolvedItemLinks( IPrimaryKey itemKey, string[] linkedModelElementIds )
		{
			_unresolvedItemLinks.Add( itemKey, linkedModelElementIds );
		}

		void MapUnresolvedShapeItem( IPrimaryKey shapeKey, string itemElementId )
		{
			_unresolvedShapeItems.Add( shapeKey, itemElementId );
		}

		void MapUnresolvedTargetItem( IPrimaryKey itemKey, string targetItemElementId )
		{
			_unresolvedTargetItems.Add( itemKey, targetItemElementId );
		}

		void MapUnresolvedTargetShape( IPrimaryKey shapeKey, string targetShapeElementId )
		{
			_unresolvedTargetShapes.Add( shapeKey, targetShapeElementId );
		}

		/// <summary>
		/// Shows the pattern every Read* method follows: the first Read moves onto the root element
		/// so its attributes can be read, the using disposes the subtree at the end so the parent
		/// moves past the element, and each child element is dispatched by name to its own subtree
		/// reader. Top-level groups get a null parent folder.
		/// </summary>
		void ReadAml( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "Header-Info":
								ReadHeaderInfo( subtreeReader.ReadSubtree() );
								break;

							case "Language":
								ReadLanguage( subtreeReader.ReadSubtree() );
								break;

							case "Prefix":
								bool isDefault;
								ReadPrefix( subtreeReader.ReadSubtree(), out isDefault );
								break;

							case "Database":
								ReadDatabase( subtreeReader.ReadSubtree() );
								break;

							case "User":
								ReadUser( subtreeReader.ReadSubtree() );
								break;

							case "UserGroup":
								ReadUserGroup( subtreeReader.ReadSubtree() );
								break;

							case "FontStyleSheet":
								ReadFontStyleSheet( subtreeReader.ReadSubtree() );
								break;

							case "FFTextDef":
								ReadFFTextDef( subtreeReader.ReadSubtree() );
								break;

							case "OLEDef":
								ReadOLEDef( subtreeReader.ReadSubtree() );
								break;

							case "Group":
								ReadGroup( subtreeReader.ReadSubtree(), null );
								_countXmlGroupNodes++;
								// Logs group progress every max(1, divider / 500) groups; a
								// divider of 5,000 gives a message every 10 groups.
								if ( _countXmlGroupNodes % Math.Max(1, (_countXmlTraceDivider / 500)) == 0 )
								{
									TraceInformation( Resources.ArisXmlGroupNodeInformation,
													  _countXmlGroupNodes );
								}
								break;

							case "Delete":
								ReadDelete( subtreeReader.ReadSubtree() );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Each AttrValue child becomes an attribute of type AttrDef.Type on the given entity;
		/// other children are skipped unread.
		/// </summary>
		void ReadAttrDef( XmlReader subtreeReader, IEntity entity )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				string attrDefId = subtreeReader.GetAttribute( "AttrDef.ID" );
				string attrDefType = subtreeReader.GetAttribute( "AttrDef.Type" );
				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, attrDefId );
				Count( subtreeReader.Name );
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "AttrValue":
								// The attribute type comes from the parent AttrDef, while the
								// culture comes from each AttrValue's LocaleId.
								ReadAttrValue( subtreeReader.ReadSubtree(), entity, attrDefType );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates an attribute display on the shape from AttrOcc attributes; the Size child is
		/// read only when the display also implements IAttributeDisplay2.
		/// </summary>
		void ReadAttrOcc( XmlReader subtreeReader, IShape shape )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				string attrType = subtreeReader.GetAttribute( "AttrTypeNum" );

				if ( (int)AmlVersion >= 96 )
				{
					// remove the attr type number, because ARIS 9 delivers attribute guids as attr-type num
					Match matchAttributeGuid = Regex.Match( attrType, @".*?(?<guid>[0-9a-f]{8}-([0-9a-f]{4}-){3}[0-9a-f]{12})" );
					// The pattern takes the first lowercase GUID-shaped run in AttrTypeNum; e.g.
					// "AT_X.0a1b2c3d-0000-1111-2222-333344445555" becomes just the GUID part.
					// Groups.Count is at least 1 for any match, so the real test is whether the
					// named group captured text; otherwise the attribute keeps its full value.
					if ( matchAttributeGuid.Groups.Count > 0 && !string.IsNullOrEmpty( matchAttributeGuid.Groups[ "guid" ].Value ) )
					{
						attrType = matchAttributeGuid.Groups[ "guid" ].Value;
					}
				}

				IAttributeDisplay resultAttributeDisplay = Storage.CreateTransientAttributeDisplay( shape, attrType );
				resultAttributeDisplay.Port      = AmlUtility.ToAttributeDisplayPort( subtreeReader.GetAttribute( "Port" ) );
				resultAttributeDisplay.Alignment = AmlUtility.ToAttributeDisplayAlignment( subtreeReader.GetAttribute( "Alignment" ) );
				resultAttributeDisplay.DisplayFlags =
					AmlUtility.ToAttributeDisplayFlags( subtreeReader.GetAttribute( "SymbolFlag" ) );
				// A font style is assigned only when FontSS.IdRef names a style sheet already
				// read; otherwise the display keeps its default.
				IPrimaryKey fontStylePk = GetElementIdMapping( subtreeReader.GetAttribute( "FontSS.IdRef" ) );
				if ( fontStylePk != null )
				{
					resultAttributeDisplay.FontStyle = fontStylePk.Load() as IFontStyle;
				}
				int number;
				if ( int.TryParse( subtreeReader.GetAttribute( "OrderNum" ), out number ) )
				{
					resultAttributeDisplay.OrderNum = number;
				}
				float offsetX = 0;
				// Offsets are read only for the Free port; every other port gets offset (0, 0), as
				// does a value that fails to parse.
				if ( resultAttributeDisplay.Port == AttributeDisplayPort.Free )
				{
					float.TryParse( subtreeReader.GetAttribute( "OffsetX" ), out offsetX );
				}
				float offsetY = 0;
				if ( resultAttributeDisplay.Port == AttributeDisplayPort.Free )
				{
					float.TryParse( subtreeReader.GetAttribute( "OffsetY" ), out offsetY );
				}
				resultAttributeDisplay.Offset = new PointF( offsetX, offsetY );

				IAttributeDisplay2 resultAttributeDisplayV2 = resultAttributeDisplay as IAttributeDisplay2;
				if ( resultAttributeDisplayV2 != null )
				{
					float resultRotation;
					// A missing or unparsable Rotation yields 0 because TryParse sets its out
					// value to zero on failure.
					float.TryParse( subtreeReader.GetAttribute( "Rotation" ), out resultRotation );
					resultAttributeDisplayV2.Rotation = resultRotation;
				}
				string attrOccId = subtreeReader.GetAttribute( "AttrOcc.ID" );
				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, attrOccId );
				Count( subtreeReader.Name );
				// Without IAttributeDisplay2 the child elements are not read at all; disposing the
				// subtree skips them.
				if ( resultAttributeDisplayV2 != null )
				{
					while ( subtreeReader.Read() )
					{
						if ( subtreeReader.NodeType == XmlNodeType.Element )
						{
							switch ( subtreeReader.Name )
							{
								case "Size":
									resultAttributeDisplayV2.Size = ReadSize( subtreeReader.ReadSubtree() );
									break;

								default:
									{
										IgnoreSubtree( subtreeReader.ReadSubtree() );
									}
									break;
							}
						}
					}
				}
				// Queued deferred, like every display in this class.
				StoreAttributeDisplay( resultAttributeDisplay, true );
			}
		}

		/// <summary>
		/// Returns null when LocaleId is missing or not an integer (a warning is logged) and
		/// silently when the LCID is not a host data culture; in both cases no attribute is
		/// created. Otherwise it concatenates the element's text and stores one attribute.
		/// </summary>
		IAttribute ReadAttrValue( XmlReader subtreeReader, IEntity entity, string type )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				string localeId = subtreeReader.GetAttribute( "LocaleId" );
				IAttribute resultAttribute = null;
				int lcid;
				if ( int.TryParse( localeId, out lcid ) )
				{
					// check if lcid is defined in evvitor
					if ( !lcid.In( DataCultures.Select( c => c.LCID ) ) )
					{
						return resultAttribute;
					}

					// read content
					StringBuilder value = new StringBuilder ();
					bool firstInsert = true;
					while ( subtreeReader.Read() )
					{
						switch ( subtreeReader.NodeType )
						{
							case XmlNodeType.Element:
								switch ( subtreeReader.Name )
								{
									// A LineBreak appends "\n". Since it marks content as written,
									// a following Paragraph adds "\r\n"; continue here resumes the
									// outer read loop.
									case "LineBreak":
										value.Append( "\n" );
										firstInsert = false;
										continue;
									// A separator goes before every Paragraph except when nothing
									// has been appended yet. For Paragraph, PlainText "a",
									// Paragraph, PlainText "b" the value is "a\r\nb".
									case "Paragraph":
										// multiple paragraphs must be separated by a line feed
										if ( !firstInsert )
										{
											value.Append( "\r\n" );
										}
										firstInsert = false;
										continue;
									// PlainText carries its text in the TextValue attribute; an
									// absent attribute appends nothing.
									case "PlainText":
										value.Append( subtreeReader.GetAttribute( "TextValue" ) );
										firstInsert = false;
										break;
								}
								break;
							case XmlNodeType.Text:
							case XmlNodeType.CDATA:
							case XmlNodeType.EntityReference:
								// ReadContentAsString reads the text content and advances the
								// reader, after which the loop's Read continues from the next
								// node.
								value.Append( subtreeReader.ReadContentAsString() );
								firstInsert = false;
								break;
						}
					}

					// get predefined type
					IAttributeType attributeType;
					// A type known to the method is converted with ConvertFromAmlValue and, when
					// flagged as invariant, stored under the invariant culture; an unknown type
					// keeps the raw string under the LocaleId culture.
					if ( _method.AttributeTypes.TryGetValue( type, out attributeType ) )
					{
						resultAttribute =
							Storage.CreateTransientAttribute(
								entity, type,
								attributeType.IsInvariantCulture
									? CultureInfo.InvariantCulture
									: CultureInfo.GetCultureInfo( lcid ) );
						string valueString = value.ToString();
						resultAttribute.Value = AmlUtility.ConvertFromAmlValue( attributeType, valueString );
					}
					else
					{
						resultAttribute = Storage.CreateTransientAttribute( entity, type, CultureInfo.GetCultureInfo( lcid ) );
						resultAttribute.Value = value.ToString();
					}

					// persist
					StoreAttribute( resultAttribute, true );
				}
				else
				{
					TraceWarning( Resources.LocaleIdParseError, localeId );
				}

				return resultAttribute;
			}
		}

		/// <summary>
		/// Decodes the element's Base64 text; invalid Base64 throws FormatException, which aborts
		/// the import.
		/// </summary>
		byte[] ReadBlob( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				return Convert.FromBase64String( subtreeReader.ReadElementContentAsString() );
			}
		}

		/// <summary>
		/// Style and Hatch keep their defaults when missing or unparsable. ToBrushType may change
		/// both colors through ref; Type and gradient Data are set only when it returns a value.
		/// </summary>
		BrushInfo ReadBrush( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				BrushInfo resultBrush = new BrushInfo();

				int brushStyle = 0;
				if ( int.TryParse( subtreeReader.GetAttribute( "Style" ), out brushStyle ) )
				{
					resultBrush.Style = brushStyle;
				}

				int brushHatch = 0;
				if ( int.TryParse( subtreeReader.GetAttribute( "Hatch" ), out brushHatch ) )
				{
					resultBrush.Hatch = (HatchStyle)brushHatch;
				}

				Color color1 = AmlUtility.ToColor( subtreeReader.GetAttribute( "Color" ), false );
				Color color2 = AmlUtility.ToColor( subtreeReader.GetAttribute( "Color2" ), false );
				BrushInfo.LinearGradient linearGradient;
				BrushType? type = AmlUtility.ToBrushType( subtreeReader.GetAttribute( "BrushType" ), ref color1, ref color2, out linearGradient );
				resultBrush.Color = color1;
				if ( type.HasValue )
				{
					resultBrush.Type = type.Value;
					resultBrush.Data = linearGradient;
				}

				return resultBrush;
			}
		}

		/// <summary>
		/// Creates a connection item whose source is the enclosing object definition. Its target
		/// object and linked models are stored as id strings and only resolved after the AML
		/// element is read.
		/// </summary>
		void ReadCxnDef( XmlReader subtreeReader, IItem sourceItem )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IItem resultItem = Storage.CreateTransientItem( ItemKind.CXN );
				resultItem.OriginApp = "ARIS";
				resultItem.AddSourceItem( sourceItem );
				resultItem.Type = subtreeReader.GetAttribute( "CxnDef.Type" );

				string toObjDefIdRef = subtreeReader.GetAttribute( "ToObjDef.IdRef" );
				if ( !string.IsNullOrEmpty( toObjDefIdRef ) )
				{
					MapUnresolvedTargetItem( resultItem.PrimaryKey, toObjDefIdRef );
				}

				string linkedModelIdRef = subtreeReader.GetAttribute( "LinkedModels.IdRefs" );
				if ( !string.IsNullOrEmpty( linkedModelIdRef ) )
				{
					// LinkedModels.IdRefs is space-separated; "M1 M2" yields two ids, each
					// resolved to a diagram in ResolveItemLinks.
					MapUnresolvedItemLinks( resultItem.PrimaryKey, linkedModelIdRef.Split( ' ' ) );
				}

				string cxnDefId = subtreeReader.GetAttribute( "CxnDef.ID" );
				// Mapped before the children are read, so later occurrences can find the
				// connection by CxnDef.ID.
				MapElementId( cxnDefId, resultItem.PrimaryKey );
				IAttribute idAttribute = Storage.CreateTransientAttribute( resultItem, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
				idAttribute.Value = cxnDefId;
				StoreAttribute( idAttribute, true );

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, cxnDefId );
				Count( subtreeReader.Name );
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "GUID":
								resultItem.OriginKey = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								break;

							case "AttrDef":
								ReadAttrDef( subtreeReader.ReadSubtree(), resultItem );
								break;

							case "ExtCxnDef":
								ReadExtCxnDef( subtreeReader.ReadSubtree(), resultItem );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				StoreEntity( resultItem, true );
			}
		}

		/// <summary>
		/// Creates a connection shape on the source shape's diagram. Its definition and target
		/// shape are resolved after the AML element is read; Active and Visible are true unless the
		/// attribute is exactly "NO".
		/// </summary>
		void ReadCxnOcc( XmlReader subtreeReader, IShape sourceShape )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IShape resultShape = Storage.CreateTransientShape();
				resultShape.OriginApp = "ARIS";
				resultShape.Diagram   = sourceShape.Diagram;
				resultShape.Item      = _unresolvedCxnDef;
				resultShape.AddSourceShape( sourceShape );
				resultShape.IsActive = subtreeReader.GetAttribute( "Active" ) != "NO";
				resultShape.IsVisible = subtreeReader.GetAttribute( "Visible" ) != "NO";
				int zIndex;
				if ( int.TryParse( subtreeReader.GetAttribute( "Zorder" ), out zIndex ) )
				{
					resultShape.ZIndex = zIndex;
				}

				string cxnDefIdRef = subtreeReader.GetAttribute( "CxnDef.IdRef" );
				// Added even when CxnDef.IdRef is absent; ResolveShapeItems then finds no mapping
				// and aborts the import with its error.
				MapUnresolvedShapeItem( resultShape.PrimaryKey, cxnDefIdRef );

				string toObjOccIdRef = subtreeReader.GetAttribute( "ToObjOcc.IdRef" );
				if ( !string.IsNullOrEmpty( toObjOccIdRef ) )
				{
					MapUnresolvedTargetShape( resultShape.PrimaryKey, toObjOccIdRef );
				}

				// Arrow strings are kept until after the children are read, because converting
				// them needs the pen and brush set by the Pen child.
				string sourceArrow = subtreeReader.GetAttribute( "SrcArrow" );
				string targetArrow = subtreeReader.GetAttribute( "TgtArrow" );

				string cxnOccId = subtreeReader.GetAttribute( "CxnOcc.ID" );
				MapElementId( cxnOccId, resultShape.PrimaryKey );
				IAttribute idAttribute =
					Storage.CreateTransientAttribute( resultShape, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
				idAttribute.Value = cxnOccId;
				StoreAttribute( idAttribute, true );

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, cxnOccId );
				Count( subtreeReader.Name );
				// Position children are collected in document order and become the connection's
				// point list.
				List< PointF > pointList = new List< PointF >();
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "Pen":
								// Connections have no Brush element, so a brush is built from the
								// pen color and passed to the arrowhead conversion below.
								BrushInfo proxyBrush = new BrushInfo();
								resultShape.Pen = ReadPen( subtreeReader.ReadSubtree() );
								proxyBrush.Color = resultShape.Pen.Color;
								resultShape.Brush = proxyBrush;
								break;

							case "Position":
								pointList.Add( ReadPosition( subtreeReader.ReadSubtree() ) );
								break;

							case "AttrOcc":
								ReadAttrOcc( subtreeReader.ReadSubtree(), resultShape );
								break;

							case "ExtCxnOcc":
								ReadExtCxnOcc( subtreeReader.ReadSubtree(), resultShape );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				resultShape.Points = pointList.ToArray();
				resultShape.SourceArrow = AmlUtility.ToArrowheadInfo( sourceArrow, resultShape.Pen, resultShape.Brush );
				resultShape.TargetArrow = AmlUtility.ToArrowheadInfo( targetArrow, resultShape.Pen, resultShape.Brush );

				StoreEntity( resultShape, true );
			}
		}

		/// <summary>
		/// Consumes the Database element without reading its content; unlike IgnoreSubtree, nothing
		/// is counted.
		/// </summary>
		void ReadDatabase( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
			}
		}

		/// <summary>
		/// The element text is an origin key; the matching stored entity is deleted within the
		/// import transaction, and an unknown key is passed over without a message.
		/// </summary>
		void ReadDelete( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				string type = subtreeReader.GetAttribute( "Type" );
				string content = subtreeReader.ReadElementContentAsString();
				TraceVerbose( "Reading {0}, Type: {1}, Content: {2}", subtreeReader.Name, type, content );
				Count( subtreeReader.Name );

				// Looked up immediately, so only entities stored before this point can match, not
				// the ones still queued in the deferred lists.
				IPrimaryKey deleteItemKey = Storage.GetPrimaryKeyByOriginKey( content );
				if ( deleteItemKey != null )
				{
					Storage.Delete( deleteItemKey );
				}
			}
		}

		/// <summary>
		/// Only traces and counts the element; its content is skipped on dispose.
		/// </summary>
		void ReadExtCxnDef( XmlReader subtreeReader, IItem item )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				string extCxnDefId = subtreeReader.GetAttribute( "ExtCxnDef.ID" );
				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, extCxnDefId );
				Count( subtreeReader.Name );
			}
		}

		/// <summary>
		/// Only traces and counts the element; its content is skipped on dispose.
		/// </summary>
		void ReadExtCxnOcc( XmlReader subtreeReader, IShape shape )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				string extCxnOccId = subtreeReader.GetAttribute( "ExtCxnOcc.ID" );
				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, extCxnOccId );
				Count( subtreeReader.Name );
			}
		}

		/// <summary>
		/// Creates a free-text item with no parent folder. Its type is the IsModelAttr attribute
		/// value, or "TEXT" when that is absent; ReadFFTextOcc chooses the displayed attribute from
		/// this type.
		/// </summary>
		void ReadFFTextDef( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IItem resultItem = Storage.CreateTransientItem( ItemKind.TXT );
				resultItem.OriginApp = "ARIS";
				resultItem.Parent    = null;
				resultItem.Type      = subtreeReader.GetAttribute( "IsModelAttr" ) ?? "TEXT";

				string fftextdefId = subtreeReader.GetAttribute( "FFTextDef.ID" );
				MapElementId( fftextdefId, resultItem.PrimaryKey );
				IAttribute idAttribute = Storage.CreateTransientAttribute( resultItem, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
				idAttribute.Value = fftextdefId;
				StoreAttribute( idAttribute, true );

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, fftextdefId );
				Count( subtreeReader.Name );
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "GUID":
								resultItem.OriginKey = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								break;

							case "AttrDef":
								ReadAttrDef( subtreeReader.ReadSubtree(), resultItem );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				StoreEntity( resultItem, true );
			}
		}

		/// <summary>
		/// The definition is looked up directly rather than deferred, so the FFTextDef with the
		/// referenced id must have been read earlier in the file; otherwise Load is called on null
		/// and the import aborts.
		/// </summary>
		void ReadFFTextOcc( XmlReader subtreeReader, IDiagram diagram )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IShape resultShape = Storage.CreateTransientShape();
				resultShape.OriginApp = "ARIS";
				resultShape.Diagram   = diagram;
				resultShape.Item      = GetElementIdMapping( subtreeReader.GetAttribute( "FFTextDef.IdRef" ) ).Load() as IItem;
				int zIndex;
				if ( int.TryParse( subtreeReader.GetAttribute( "Zorder" ), out zIndex ) )
				{
					resultShape.ZIndex = zIndex;
				}

				string fftextoccId = subtreeReader.GetAttribute( "FFTextOcc.ID" );
				if ( !string.IsNullOrEmpty( fftextoccId ) )
				{
					MapElementId( fftextoccId, resultShape.PrimaryKey );
					IAttribute idAttribute = Storage.CreateTransientAttribute( resultShape, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
					idAttribute.Value = fftextoccId;
					StoreAttribute( idAttribute, true );
				}

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, fftextoccId );
				Count( subtreeReader.Name );

				// handle special free text types
				IAttributeDisplay resultAttributeDisplay;
				// MODELATTR shows AT_MODEL_AT, TEXT shows AT_NAME, and any other type gets a
				// display with an empty attribute type.
				switch ( resultShape.Item.Type )
					{
						case "MODELATTR":
							resultAttributeDisplay = Storage.CreateTransientAttributeDisplay( resultShape, "AT_MODEL_AT" );
							break;

						case "TEXT":
							resultAttributeDisplay = Storage.CreateTransientAttributeDisplay( resultShape, "AT_NAME" );
							break;
						default:
							resultAttributeDisplay = Storage.CreateTransientAttributeDisplay( resultShape, "" );
							break;
					}

				// mimic the character behaviour
				resultAttributeDisplay.Port      = AttributeDisplayPort.Free;
				resultAttributeDisplay.Alignment = AmlUtility.ToAttributeDisplayAlignment( subtreeReader.GetAttribute( "Alignment" ) );
				resultAttributeDisplay.DisplayFlags = AmlUtility.ToAttributeDisplayFlags( subtreeReader.GetAttribute( "SymbolFlag" ) );
				IPrimaryKey fontStylePk = GetElementIdMapping( subtreeReader.GetAttribute( "FontSS.IdRef" ) );
				if ( fontStylePk != null )
				{
					resultAttributeDisplay.FontStyle = fontStylePk.Load() as IFontStyle;
				}

				// The display is queued before position and size are read, which works because
				// nothing is stored until the end of the import.
				StoreAttributeDisplay( resultAttributeDisplay, true );

				// continue
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "Position":
								resultShape.Position = ReadPosition( subtreeReader.ReadSubtree() );
								break;

							case "Size":
								resultShape.Size = ReadSize( subtreeReader.ReadSubtree() );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}

				StoreEntity( resultShape, true );
			}
		}

		/// <summary>
		/// Returns the element's text content as-is.
		/// </summary>
		string ReadFlag( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				return subtreeReader.ReadElementContentAsString();
			}
		}

		/// <summary>
		/// Adds one culture's font to the style. An LCID outside the host's data cultures is
		/// skipped silently; any missing or invalid attribute throws inside the try, is logged as a
		/// warning, and leaves this culture without a font.
		/// </summary>
		void ReadFontNode( XmlReader subtreeReader, IFontStyle fontStyle )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				try
				{
					CultureInfo culture =
						CultureInfo.GetCultureInfo( int.Parse( subtreeReader.GetAttribute( "LocaleId" ) ) );

					// check if culture is defined in evvitor
					if ( !culture.LCID.In( DataCultures.Select( c => c.LCID ) ) )
					{
						return;
					}

					// else read font
					FontInfo resultFont = new FontInfo();
					resultFont.LogFont.Height         = int.Parse( subtreeReader.GetAttribute( "Height" ) );
					resultFont.LogFont.Width          = int.Parse( subtreeReader.GetAttribute( "Width" ) );
					resultFont.LogFont.Escapement     = int.Parse( subtreeReader.GetAttribute( "Escapement" ) );
					resultFont.LogFont.Orientation    = int.Parse( subtreeReader.GetAttribute( "Orientation" ) );
					resultFont.LogFont.Weight         = int.Parse( subtreeReader.GetAttribute( "Weight" ) );
					// Only the exact value "YES" gives 1; anything else, including an absent
					// attribute, gives 0.
					resultFont.LogFont.Italic         = Convert.ToByte( subtreeReader.GetAttribute( "Italic" ) == "YES" );
					resultFont.LogFont.Underline      = Convert.ToByte( subtreeReader.GetAttribute( "Underline" ) == "YES" );
					resultFont.LogFont.StrikeOut      = Convert.ToByte( subtreeReader.GetAttribute( "StrikeOut" ) == "YES" );
					// The byte cast keeps the low 8 bits without overflow checking, so 256 becomes
					// 0 and -1 becomes 255.
					resultFont.LogFont.CharSet        = (byte)short.Parse( subtreeReader.GetAttribute( "CharSet" ) );
					resultFont.LogFont.OutPrecision   = (byte)short.Parse( subtreeReader.GetAttribute( "OutPrecision" ) );
					resultFont.LogFont.ClipPrecision  = (byte)short.Parse( subtreeReader.GetAttribute( "ClipPrecision" ) );
					resultFont.LogFont.Quality        = (byte)short.Parse( subtreeReader.GetAttribute( "Quality" ) );
					resultFont.LogFont.PitchAndFamily = (byte)short.Parse( subtreeReader.GetAttribute( "PitchAndFamily" ) );
					resultFont.LogFont.FaceName       = subtreeReader.GetAttribute( "FaceName" );
					resultFont.Color                  = AmlUtility.ToColor( subtreeReader.GetAttribute( "Color" ), false );
					fontStyle.SetCultureFont( culture, resultFont );
				}
				catch ( Exception exception )
				{
					TraceWarning( Resources.CultureFontCreationError, exception.Message );
				}
			}
		}

		/// <summary>
		/// Creates a font style identified only by FontSS.ID, filled by its FontNode children;
		/// displays and free texts refer to it through FontSS.IdRef.
		/// </summary>
		void ReadFontStyleSheet( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IFontStyle resultFontStyle = Storage.CreateTransientFontStyle();
				resultFontStyle.OriginApp = "ARIS";

				// no name, but an element id
				string fontSSId = subtreeReader.GetAttribute( "FontSS.ID" );
				MapElementId( fontSSId, resultFontStyle.PrimaryKey );
				IAttribute idAttribute = Storage.CreateTransientAttribute( resultFontStyle, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
				idAttribute.Value = fontSSId;
				StoreAttribute( idAttribute, true );

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, fontSSId );
				Count( subtreeReader.Name );
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "GUID":
								resultFontStyle.OriginKey = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								break;

							case "AttrDef":
								ReadAttrDef( subtreeReader.ReadSubtree(), resultFontStyle );
								break;

							case "FontNode":
								ReadFontNode( subtreeReader.ReadSubtree(), resultFontStyle );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				StoreEntity( resultFontStyle, true );
			}
		}

		/// <summary>
		/// Creates a graphic shape tied to the shared placeholder item. Its shape type comes from a
		/// Polygon or RoundedRectangle child; if both appear, the later one sets Points and Type.
		/// </summary>
		void ReadGfxObj( XmlReader subtreeReader, IDiagram diagram )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IShape resultShape = Storage.CreateTransientShape();
				resultShape.OriginApp = "ARIS";
				resultShape.Diagram   = diagram;
				resultShape.Item      = _defaultGfxObjItem; // mandatory reference
				int zIndex;
				if ( int.TryParse( subtreeReader.GetAttribute( "Zorder" ), out zIndex ) )
				{
					resultShape.ZIndex = zIndex;
				}

				string gfxobjId = subtreeReader.GetAttribute( "GfxObj.ID" );
				if ( !string.IsNullOrEmpty( gfxobjId ) )
				{
					MapElementId( gfxobjId, resultShape.PrimaryKey );
					IAttribute idAttribute = Storage.CreateTransientAttribute( resultShape, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
					idAttribute.Value = gfxobjId;
					StoreAttribute( idAttribute, true );
				}

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, gfxobjId );
				Count( subtreeReader.Name );
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "Pen":
								resultShape.Pen = ReadPen( subtreeReader.ReadSubtree() );
								break;

							case "Brush":
								resultShape.Brush = ReadBrush( subtreeReader.ReadSubtree() );
								break;

							case "Position":
								resultShape.Position = ReadPosition( subtreeReader.ReadSubtree() );
								break;

							case "Size":
								resultShape.Size = ReadSize( subtreeReader.ReadSubtree() );
								break;

							case "Polygon":
								bool isTransparentPolygon;
								resultShape.Points = ReadPolygon( subtreeReader.ReadSubtree(), out isTransparentPolygon );
								resultShape.Type      = "POLYGON";
								break;

							case "RoundedRectangle":
								bool isShadedRoundedRectangle;
								// A rounded rectangle is stored as a single point holding its
								// corner radii.
								resultShape.Points = new[] { ReadRoundedRectangle( subtreeReader.ReadSubtree(), out isShadedRoundedRectangle ) };
								resultShape.HasShadow = isShadedRoundedRectangle;
								resultShape.Type      = "ROUNDED_RECTANGLE";
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				StoreEntity( resultShape, true );
			}
		}

		/// <summary>
		/// Creates a folder under parentFolder and recurses for nested groups. Nested groups,
		/// object definitions and models each update their progress counter after they are read.
		/// </summary>
		void ReadGroup( XmlReader subtreeReader, IFolder parentFolder )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IFolder resultFolder = Storage.CreateTransientFolder();
				resultFolder.OriginApp = "ARIS";
				resultFolder.Parent    = parentFolder;

				string groupId = subtreeReader.GetAttribute( "Group.ID" );
				MapElementId( groupId, resultFolder.PrimaryKey );
				IAttribute idAttribute = Storage.CreateTransientAttribute( resultFolder, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
				idAttribute.Value = groupId;
				StoreAttribute( idAttribute, true );

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, groupId );
				Count( subtreeReader.Name );

				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "GUID":
								resultFolder.OriginKey = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								break;

							case "AttrDef":
								ReadAttrDef( subtreeReader.ReadSubtree(), resultFolder );
								break;

							case "Group":
								// changed for better feedback during import
								ReadGroup( subtreeReader.ReadSubtree(), resultFolder );
								_countXmlGroupNodes++;
								if ( _countXmlGroupNodes % Math.Max(1, (_countXmlTraceDivider / 500)) == 0 )
								{
									TraceInformation( Resources.ArisXmlGroupNodeInformation,
													  _countXmlGroupNodes );
								}
								break;

							case "ObjDef":
								// changed for better feedback during import
								ReadObjDef( subtreeReader.ReadSubtree(), resultFolder );
								_countXmlObjDefNodes++;
								// ObjDef progress uses the full divider and Model progress the
								// divider over 100, so definitions are logged far less often than
								// models.
								if ( _countXmlObjDefNodes % Math.Max(1, _countXmlTraceDivider) == 0 )
								{
									TraceInformation( Resources.ArisXmlObjDefNodeInformation,
													  _countXmlObjDefNodes );
								}
								break;

							case "Model":
								// changed for better feedback during import
								ReadModel( subtreeReader.ReadSubtree(), resultFolder );
								_countXmlModelNodes++;
								if ( _countXmlModelNodes % Math.Max(1, (_countXmlTraceDivider / 100)) == 0 )
								{
									TraceInformation( Resources.ArisXmlModelNodeInformation,
													  _countXmlModelNodes );
								}
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				StoreEntity( resultFolder, true );
			}
		}

		/// <summary>
		/// A string that is not a valid GUID is logged as a warning and returns Guid.Empty instead
		/// of stopping the import.
		/// </summary>
		Guid ReadGuid( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				string guid = subtreeReader.ReadElementContentAsString();
				try
				{
					return new Guid( guid );
				}
				catch ( Exception exception )
				{
					TraceWarning( Resources.GuidParseError, exception.Message );
					return Guid.Empty;
				}
			}
		}

		/// <summary>
		/// Sets AmlVersion, which the version branches in ReadAttrOcc, ReadModel, ReadObjDef and
		/// ReadObjOcc compare against. A missing, non-numeric or undefined version throws and
		/// aborts the import; without a Header-Info element AmlVersion keeps its default, whose
		/// numeric value is 0.
		/// </summary>
		void ReadHeaderInfo( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				string arisExeVersion = subtreeReader.GetAttribute( "ArisExeVersion" );
				TraceVerbose( "Reading {0}, ArisExeVersion: {1}", subtreeReader.Name, arisExeVersion );
				int version;
				if ( !int.TryParse( arisExeVersion, out version ) )
				{
					throw new AmlImporterException( Resources.ArisExeVersionNotSupported );
				}
				if ( !Enum.IsDefined( typeof(AmlUtility.AmlVersion), version ) )
				{
					throw new AmlImporterException( Resources.ArisExeVersionNotSupported );
				}
				AmlVersion = (AmlUtility.AmlVersion)version;
			}
		}

		/// <summary>
		/// Creates a lane from border offsets: StartBorder is the position along the lane's axis
		/// and EndBorder minus StartBorder its extent. A ColumnLike lane with borders 1000 and 3500
		/// gets position (1000, 0) and size (2500, 0).
		/// </summary>
		void ReadLane( XmlReader subtreeReader, IDiagram diagram )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				ILane resultLane = Storage.CreateTransientLane();
				resultLane.OriginApp = "ARIS";
				resultLane.Diagram   = diagram;
				resultLane.Type      = subtreeReader.GetAttribute( "Lane.Type" );
				resultLane.Orientation = AmlUtility.ToLaneOrientation( subtreeReader.GetAttribute( "Orientation" ) );

				// lane must be specified by position and size
				float startBorder;
				if ( float.TryParse( subtreeReader.GetAttribute( "StartBorder" ), out startBorder ) )
				{
					switch ( resultLane.Orientation )
					{
						case LaneOrientation.ColumnLike:
							resultLane.Position = new PointF( startBorder, 0 );
							break;

						case LaneOrientation.RowLike:
							resultLane.Position = new PointF( 0, startBorder );
							break;

						default:
							resultLane.Position = AmlUtility.CreatePointF( startBorder );
							break;
					}
				}

				// width can be specified
				float endBorder;
				if ( float.TryParse( subtreeReader.GetAttribute( "EndBorder" ), out endBorder ) )
				{
					// If StartBorder failed to parse, TryParse left it at 0, so the width equals
					// EndBorder.
					float width = endBorder - startBorder;
					switch ( resultLane.Orientation )
					{
						case LaneOrientation.ColumnLike:
							resultLane.Size = new SizeF( width, 0 );
							break;

						case LaneOrientation.RowLike:
							resultLane.Size = new SizeF( 0, width );
							break;

						default:
							resultLane.Size = AmlUtility.CreateSizeF( width );
							break;
					}
				}

				string laneId = subtreeReader.GetAttribute( "Lane.ID" );
				if ( !string.IsNullOrEmpty( laneId ) )
				{
					MapElementId( laneId, resultLane.PrimaryKey );
					IAttribute idAttribute = Storage.CreateTransientAttribute( resultLane, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
					idAttribute.Value = laneId;
					StoreAttribute( idAttribute, true );
				}

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, laneId );
				Count( subtreeReader.Name );
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "GUID":
								resultLane.OriginKey = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								break;

							case "Pen":
								resultLane.Pen = ReadPen( subtreeReader.ReadSubtree() );
								break;

							case "Brush":
								resultLane.Brush = ReadBrush( subtreeReader.ReadSubtree() );
								break;

							case "AttrDef":
								ReadAttrDef( subtreeReader.ReadSubtree(), resultLane );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				StoreEntity( resultLane, true );
			}
		}

		/// <summary>
		/// Reads one Language entry only for logging. An unparsable LocaleId becomes -1, which
		/// matches no culture; LanguageName keeps the last text node found.
		/// </summary>
		void ReadLanguage( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				// aris locale id
				string localeId = subtreeReader.GetAttribute( "LocaleId" );
				int lcid;
				if ( !int.TryParse( localeId, out lcid ) )
				{
					lcid = -1; // invalid
				}
				string LanguageName = string.Empty;

				// read loop
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "LanguageName":
								using ( XmlReader innerReader = subtreeReader.ReadSubtree() )
								{
									innerReader.Read();
									while ( innerReader.Read() )
									{
										if ( innerReader.NodeType == XmlNodeType.Text )
										{
											LanguageName = innerReader.ReadContentAsString();
										}
									}
								}
								break;

							// ignore: "LanguageDlls"
						}
					}
				}

				// trace
				if ( !DataCultures.Any( c => c.LCID == lcid ) )
				{
					if ( _firstLanguageLogged )
					{
						TraceInformation(
							" - " + localeId + " (" + LanguageName +
							"). This is not defined as culture in Evvitor. Attribute values with this language will be ignored." );
					}
					else
					{
						TraceWarning( "First Language Entry " + localeId + " (" + LanguageName +
									  ") in Aris.xml is not defined as culture in Evvitor! Import of language independent attributes may not work." );
						TraceInformation( "Languages defined in Aris.xml:" );
						TraceInformation(
							" - " + localeId + " (" + LanguageName +
							"). This is not defined as culture in Evvitor. Attribute values with this language will be ignored." );
					}
				}
				else
				{
					if ( !_firstLanguageLogged )
					{
						TraceInformation( "Languages defined in Aris.xml:" );
					}
					TraceInformation(
						" - " + localeId + " (" + LanguageName + ")" );
				}

				// never again
				_firstLanguageLogged = true;
			}
		}

		/// <summary>
		/// IgnoreSubtree performs the first Read itself, so the reader passed here must still be
		/// unread.
		/// </summary>
		void ReadLDAPSettings( XmlReader subtreeReader )
		{
			IgnoreSubtree( subtreeReader );
		}

		/// <summary>
		/// Creates a diagram under parentFolder. Display flags are OR-combined from AttrHandling,
		/// CxnMode and every Flag child, and its children create lanes, shapes and attributes on
		/// the diagram.
		/// </summary>
		void ReadModel( XmlReader subtreeReader, IFolder parentFolder )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IDiagram resultDiagram = Storage.CreateTransientDiagram();
				resultDiagram.OriginApp      = "ARIS";
				resultDiagram.Parent         = parentFolder;
				resultDiagram.Type           = subtreeReader.GetAttribute( "Model.Type" );
				resultDiagram.DisplayFlags  |= AmlUtility.ToDiagramDisplayFlags(
					subtreeReader.GetAttribute( "AttrHandling" ),
					AmlUtility.DiagramDisplayFlagsComponent.AmlAttrHandling );
				resultDiagram.DisplayFlags |= AmlUtility.ToDiagramDisplayFlags(
					subtreeReader.GetAttribute( "CxnMode" ),
					AmlUtility.DiagramDisplayFlagsComponent.AmlCxnMode );
				resultDiagram.BackColor = AmlUtility.ToColor( subtreeReader.GetAttribute( "BackColor" ), false );

				if ( (int)AmlVersion >= 96 )
				{
					// ARIS 9: last model modification replaces the AT_LAST_CHNG (which is stored in ObjOccs)
					IAttribute resultModificationAttribute = Storage.CreateTransientAttribute( resultDiagram, "AT_LAST_CHNG_2", CultureInfo.InvariantCulture );
					// could be empty during import, because the creator is not the aml.exe ...
					resultModificationAttribute.Value = subtreeReader.GetAttribute( "LastModificationTimeStamp" ) ?? string.Empty;
					StoreAttribute( resultModificationAttribute, true );
				}
				float curveRadius;
				if ( float.TryParse( subtreeReader.GetAttribute( "CurveRadius" ), out curveRadius ) )
				{
					// A CurveRadius of 250 is passed as 2.5 to CreateSizeF.
					resultDiagram.CurvatureSize = AmlUtility.CreateSizeF( curveRadius / 100f ); // in 100ths of mm
				}

				string modelId = subtreeReader.GetAttribute( "Model.ID" );
				// Mapped so that linked-model references from definitions can find the diagram
				// during ResolveItemLinks.
				MapElementId( modelId, resultDiagram.PrimaryKey );

				string creator = subtreeReader.GetAttribute( "Creator" );
				if ( !string.IsNullOrWhiteSpace( creator ) )
				{
					resultDiagram.SetAttributeValue( "application/x-attribute.aml.last-creator", creator );
				}

				string timeCreated = subtreeReader.GetAttribute( "CreationTimeStamp" );
				if ( !string.IsNullOrWhiteSpace( timeCreated ) )
				{
					resultDiagram.SetAttributeValue( "application/x-attribute.aml.last-creation", timeCreated );
				}

				// valid in aris 7.2 at least (at least if AT_LAST_CHNG is enabled for Model in Aris.xml)
				string lastModifier = subtreeReader.GetAttribute( "LastModifier" );
				if ( !string.IsNullOrWhiteSpace( lastModifier ) )
				{
					resultDiagram.SetAttributeValue( "application/x-attribute.aml.last-modifier", lastModifier );
				}

				// valid in aris 7.2 at least (at least if AT_LAST_CHNG is enabled for Model in Aris.xml)
				string lastModificationTimeStamp = subtreeReader.GetAttribute( "LastModificationTimeStamp" );
				if ( !string.IsNullOrWhiteSpace( lastModificationTimeStamp ) )
				{
					resultDiagram.SetAttributeValue( "application/x-attribute.aml.last-modification",
													 lastModificationTimeStamp );
				}

				IAttribute idAttribute =
					Storage.CreateTransientAttribute( resultDiagram, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
				idAttribute.Value = modelId;
				StoreAttribute( idAttribute, true );

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, modelId );
				Count( subtreeReader.Name );
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							// Each Flag is stored as its own attribute and also merged into the
							// diagram's display flags.
							case "Flag":
								string flag = ReadFlag( subtreeReader.ReadSubtree() );
								IAttribute flagAttribute =
									Storage.CreateTransientAttribute( resultDiagram, "application/x-attribute.aml.model-flag", CultureInfo.InvariantCulture );
								flagAttribute.Value = flag;
								StoreAttribute( flagAttribute, true );
								resultDiagram.DisplayFlags |= AmlUtility.ToDiagramDisplayFlags(
									flag, AmlUtility.DiagramDisplayFlagsComponent.AmlFlag );
								break;

							case "GUID":
								resultDiagram.OriginKey = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								break;

							case "MasterGUID":
								IAttribute masterGuidAttribute =
									Storage.CreateTransientAttribute( resultDiagram, "application/x-attribute.aml.master-guid",
																	  CultureInfo.InvariantCulture );
								masterGuidAttribute.Value = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								StoreAttribute( masterGuidAttribute, true );
								break;

							case "TypeGUID":
								IAttribute typeGuidAttribute =
									Storage.CreateTransientAttribute( resultDiagram, "application/x-attribute.aml.type-guid", CultureInfo.InvariantCulture );
								typeGuidAttribute.Value = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								StoreAttribute( typeGuidAttribute, true );
								break;

							case "TemplateGUID":
								IAttribute templateGuidAttribute =
									Storage.CreateTransientAttribute( resultDiagram, "application/x-attribute.aml.template-guid",
																	  CultureInfo.InvariantCulture );
								templateGuidAttribute.Value = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								StoreAttribute( templateGuidAttribute, true );
								break;

							case "Lane":
								ReadLane( subtreeReader.ReadSubtree(), resultDiagram );
								break;

							case "AttrDef":
								ReadAttrDef( subtreeReader.ReadSubtree(), resultDiagram );
								break;

							case "ObjOcc":
								ReadObjOcc( subtreeReader.ReadSubtree(), resultDiagram );
								break;

							case "FFTextOcc":
								ReadFFTextOcc( subtreeReader.ReadSubtree(), resultDiagram );
								break;

							case "GfxObj":
								ReadGfxObj( subtreeReader.ReadSubtree(), resultDiagram );
								break;

							case "OLEOcc":
								ReadOLEOcc( subtreeReader.ReadSubtree(), resultDiagram );
								break;
							case "Union":
								ReadUnion( subtreeReader.ReadSubtree(), resultDiagram );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				StoreEntity( resultDiagram, true );
			}
		}

		/// <summary>
		/// Creates an object definition item under parentFolder. Its Type is TypeNum; SubTypeNum
		/// and SymbolNum are stored as attributes, empty when absent; connection definitions nested
		/// inside get this item as their source.
		/// </summary>
		void ReadObjDef( XmlReader subtreeReader, IFolder parentFolder )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IItem resultItem = Storage.CreateTransientItem( ItemKind.OBJ );
				resultItem.OriginApp = "ARIS";
				resultItem.Parent    = parentFolder;
				resultItem.Type      = subtreeReader.GetAttribute( "TypeNum" );

				string linkedModelIdRef = subtreeReader.GetAttribute( "LinkedModels.IdRefs" );
				if ( !string.IsNullOrEmpty( linkedModelIdRef ) )
				{
					MapUnresolvedItemLinks( resultItem.PrimaryKey, linkedModelIdRef.Split( ' ' ) );
				}

				IAttribute subTypeNumAttribute = Storage.CreateTransientAttribute( resultItem, "application/x-attribute.aml.subtype-num", CultureInfo.InvariantCulture );
				subTypeNumAttribute.Value = subtreeReader.GetAttribute( "SubTypeNum" ) ?? string.Empty;
				StoreAttribute( subTypeNumAttribute, true );

				IAttribute symbolNumAttribute = Storage.CreateTransientAttribute( resultItem, "application/x-attribute.aml.symbol-num", CultureInfo.InvariantCulture );
				symbolNumAttribute.Value = subtreeReader.GetAttribute( "SymbolNum" ) ?? string.Empty;
				StoreAttribute( symbolNumAttribute, true );

				string objDefId = subtreeReader.GetAttribute( "ObjDef.ID" );
				// Mapped before children are read, so shapes and connections resolved later can
				// find this definition by ObjDef.ID.
				MapElementId( objDefId, resultItem.PrimaryKey );

				string creator = subtreeReader.GetAttribute( "Creator" );
				if ( !string.IsNullOrWhiteSpace( creator ) )
				{
					resultItem.SetAttributeValue( "application/x-attribute.aml.last-creator", creator );
				}

				string timeCreated = subtreeReader.GetAttribute( "CreationTimeStamp" );
				if ( !string.IsNullOrWhiteSpace( timeCreated ) )
				{
					resultItem.SetAttributeValue( "application/x-attribute.aml.last-creation", timeCreated );
				}

				string lastModifier = subtreeReader.GetAttribute( "LastModifier" );
				if ( !string.IsNullOrWhiteSpace( lastModifier ) )
				{
					resultItem.SetAttributeValue( "application/x-attribute.aml.last-modifier", lastModifier );
				}

				string lastModificationTimeStamp = subtreeReader.GetAttribute( "LastModificationTimeStamp" );
				if ( !string.IsNullOrWhiteSpace( lastModificationTimeStamp ) )
				{
					resultItem.SetAttributeValue( "application/x-attribute.aml.last-modification",
												  lastModificationTimeStamp );
				}

				IAttribute idAttribute =
					Storage.CreateTransientAttribute( resultItem, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
				idAttribute.Value = objDefId;
				StoreAttribute( idAttribute, true );
				if ( (int)AmlVersion >= 96 )
				{
					// ARIS 9: last item modification replaces the AT_LAST_CHNG (which is stored in ObjOccs)
					IAttribute resultModificationAttribute = Storage.CreateTransientAttribute( resultItem, "AT_LAST_CHNG_2", CultureInfo.InvariantCulture );
					// could be empty during import, because the creator is not the aml.exe ...
					resultModificationAttribute.Value = subtreeReader.GetAttribute( "LastModificationTimeStamp" ) ?? string.Empty;
					StoreAttribute( resultModificationAttribute, true );
				}

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, objDefId );
				Count( subtreeReader.Name );
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "GUID":
								resultItem.OriginKey = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								break;

							case "MasterGUID":
								IAttribute masterGuidAttribute =
									Storage.CreateTransientAttribute( resultItem, "application/x-attribute.aml.master-guid",
																	  CultureInfo.InvariantCulture );
								masterGuidAttribute.Value = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								StoreAttribute( masterGuidAttribute, true );
								break;

							case "SymbolGUID":
								IAttribute symbolGuidAttribute =
									Storage.CreateTransientAttribute( resultItem, "application/x-attribute.aml.symbol-guid", CultureInfo.InvariantCulture );
								symbolGuidAttribute.Value = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								StoreAttribute( symbolGuidAttribute, true );
								break;

							case "AttrDef":
								ReadAttrDef( subtreeReader.ReadSubtree(), resultItem );
								break;

							case "CxnDef":
								ReadCxnDef( subtreeReader.ReadSubtree(), resultItem );
								break;

							case "ExtCxnDef":
								ReadExtCxnDef( subtreeReader.ReadSubtree(), resultItem );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				StoreEntity( resultItem, true );
			}
		}

		/// <summary>
		/// Creates an object shape with the placeholder item; the real definition is set by
		/// ResolveShapeItems from ObjDef.IdRef. Nested CxnOcc elements create connection shapes
		/// that start at this shape.
		/// </summary>
		void ReadObjOcc( XmlReader subtreeReader, IDiagram diagram )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IShape resultShape = Storage.CreateTransientShape();
				resultShape.OriginApp = "ARIS";
				resultShape.Diagram   = diagram;
				resultShape.Item      = _unresolvedObjDef;
				// important for the item definiton creation mechanism in evvitor
				resultShape.Type      = subtreeReader.GetAttribute( "SymbolNum" );
				resultShape.IsVisible = subtreeReader.GetAttribute( "Visible" ) != "NO";
				resultShape.HasShadow = subtreeReader.GetAttribute( "Shadow" ) == "YES";
				if ( ( int )AmlVersion >= 96 )
				{
					int flags = 0;
					// From version 96 on, bit 0 of Flags set means inactive, e.g. 5 gives IsActive
					// false and 4 gives true. A missing or unparsable Flags leaves IsActive at its
					// default.
					if ( int.TryParse( subtreeReader.GetAttribute( "Flags" ), out flags ) )
					{
						resultShape.IsActive = ( flags & 0x0001 ) == 0;
					}
				}
				else
				{
					resultShape.IsActive = subtreeReader.GetAttribute( "Active" ) != "NO";
				}
				int zIndex;
				if ( int.TryParse( subtreeReader.GetAttribute( "Zorder" ), out zIndex ) )
				{
					resultShape.ZIndex = zIndex;
				}

				string objDefIdRef = subtreeReader.GetAttribute( "ObjDef.IdRef" );
				MapUnresolvedShapeItem( resultShape.PrimaryKey, objDefIdRef );

				// extended property list (detail flow chart order number)
				IAttribute sequenceNumberAttribute =
					Storage.CreateTransientAttribute( resultShape, "application/x-attribute.aml.sequence-number", CultureInfo.InvariantCulture );
				sequenceNumberAttribute.Value = subtreeReader.GetAttribute( "SequenceNumber" ); // may be an non-existant attribute
				StoreAttribute( sequenceNumberAttribute, true );

				string objOccIdRef = subtreeReader.GetAttribute( "ObjOcc.ID" );
				// Mapped so that ResolveTargetShapes can find this shape when a connection
				// occurrence targets it.
				MapElementId( objOccIdRef, resultShape.PrimaryKey );
				IAttribute idAttribute =
					Storage.CreateTransientAttribute( resultShape, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
				idAttribute.Value = objOccIdRef;
				StoreAttribute( idAttribute, true );

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, objOccIdRef );
				Count( subtreeReader.Name );
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "SymbolGUID":
								IAttribute symbolGuidAttribute =
									Storage.CreateTransientAttribute( resultShape, "application/x-attribute.aml.symbol-guid", CultureInfo.InvariantCulture );
								symbolGuidAttribute.Value = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								StoreAttribute( symbolGuidAttribute, true );
								break;

							case "Pen":
								resultShape.Pen = ReadPen( subtreeReader.ReadSubtree() );
								break;

							case "Brush":
								resultShape.Brush = ReadBrush( subtreeReader.ReadSubtree() );
								break;

							case "Position":
								resultShape.Position = ReadPosition( subtreeReader.ReadSubtree() );
								break;

							case "Size":
								resultShape.Size = ReadSize( subtreeReader.ReadSubtree() );
								break;

							case "CxnOcc":
								ReadCxnOcc( subtreeReader.ReadSubtree(), resultShape );
								break;

							case "AttrOcc":
								ReadAttrOcc( subtreeReader.ReadSubtree(), resultShape );
								break;

							case "ExtCxnOcc":
								ReadExtCxnOcc( subtreeReader.ReadSubtree(), resultShape );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				StoreEntity( resultShape, true );
			}
		}

		/// <summary>
		/// Creates an OLE item with its link and blobs. The first Blob child is stored as the
		/// metafile blob; every later Blob creates another data-blob attribute.
		/// </summary>
		void ReadOLEDef( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IItem resultItem = Storage.CreateTransientItem( ItemKind.OLE );
				resultItem.OriginApp = "ARIS";

				// attributes
				IAttribute linkAttribute =
					Storage.CreateTransientAttribute( resultItem, "application/x-attribute.aml.ole-link", CultureInfo.InvariantCulture );
				linkAttribute.Value = subtreeReader.GetAttribute( "Link" ) ?? string.Empty;
				StoreAttribute( linkAttribute, true );

				string oleDefId = subtreeReader.GetAttribute( "OLEDef.ID" );
				MapElementId( oleDefId, resultItem.PrimaryKey );
				IAttribute idAttribute =
					Storage.CreateTransientAttribute( resultItem, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
				idAttribute.Value = oleDefId;
				StoreAttribute( idAttribute, true );

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, oleDefId );
				Count( subtreeReader.Name );

				IAttribute metafileBlobAttribute = null;
				IAttribute oleDataBlobAttribute  = null;
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "GUID":
								resultItem.OriginKey = ReadGuid( subtreeReader.ReadSubtree() ).ToString();
								break;

							case "Blob":
								if ( metafileBlobAttribute == null )
								{
									metafileBlobAttribute = Storage.CreateTransientAttribute( resultItem, "application/x-attribute.aml.metafile-blob", CultureInfo.InvariantCulture );
									metafileBlobAttribute.Value = ReadBlob( subtreeReader.ReadSubtree() );
									StoreAttribute( metafileBlobAttribute, true );
								}
								else
								{
									oleDataBlobAttribute = Storage.CreateTransientAttribute( resultItem, "application/x-attribute.aml.data-blob", CultureInfo.InvariantCulture );
									oleDataBlobAttribute.Value = ReadBlob( subtreeReader.ReadSubtree() );
									StoreAttribute( oleDataBlobAttribute, true );
								}
								break;

							case "AttrDef":
								ReadAttrDef( subtreeReader.ReadSubtree(), resultItem );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				StoreEntity( resultItem, true );
			}
		}

		/// <summary>
		/// The OLE definition is looked up directly rather than deferred, so an OLEDef with that id
		/// must have been read earlier; otherwise Load is called on null and the import aborts.
		/// </summary>
		void ReadOLEOcc( XmlReader subtreeReader, IDiagram diagram )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				IShape resultShape = Storage.CreateTransientShape();
				resultShape.OriginApp = "ARIS";
				resultShape.Diagram   = diagram;
				resultShape.Item      = GetElementIdMapping( subtreeReader.GetAttribute( "OLEDef.IdRef" ) ).Load() as IItem;

				int zIndex;
				if ( int.TryParse( subtreeReader.GetAttribute( "Zorder" ), out zIndex ) )
				{
					resultShape.ZIndex = zIndex;
				}

				string oleOccId = subtreeReader.GetAttribute( "OLEOcc.ID" );
				if ( !string.IsNullOrEmpty( oleOccId ) )
				{
					MapElementId( oleOccId, resultShape.PrimaryKey );
					IAttribute idAttribute =
						Storage.CreateTransientAttribute( resultShape, "application/x-attribute.aml.id", CultureInfo.InvariantCulture );
					idAttribute.Value = oleOccId;
					StoreAttribute( idAttribute, true );
				}

				TraceVerbose( "Reading {0}, ID: {1}", subtreeReader.Name, oleOccId );
				Count( subtreeReader.Name );
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "Position":
								resultShape.Position = ReadPosition( subtreeReader.ReadSubtree() );
								break;

							case "Size":
								resultShape.Size = ReadSize( subtreeReader.ReadSubtree() );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				StoreEntity( resultShape, true );
			}
		}

		/// <summary>
		/// Style and Width keep the PenInfo defaults when missing or unparsable; the color is
		/// always converted.
		/// </summary>
		PenInfo ReadPen( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				PenInfo resultPen = new PenInfo();

				int penStyle;
				if ( int.TryParse( subtreeReader.GetAttribute( "Style" ), out penStyle ) )
				{
					resultPen.Style = (DashStyle)penStyle;
				}

				float penWidth;
				if ( float.TryParse( subtreeReader.GetAttribute( "Width" ), out penWidth ) )
				{
					resultPen.Width = penWidth;
				}

				resultPen.Color = AmlUtility.ToColor( subtreeReader.GetAttribute( "Color" ), false );

				return resultPen;
			}
		}

		/// <summary>
		/// Any FillStatus other than exactly "FILLED", including a missing one, is reported as
		/// transparent. Points come from the Position children in document order.
		/// </summary>
		PointF[] ReadPolygon( XmlReader subtreeReader, out bool isTransparent )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				isTransparent = subtreeReader.GetAttribute( "FillStatus" ) != "FILLED";
				List< PointF > pointList = new List< PointF >();
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "Position":
								pointList.Add( ReadPosition( subtreeReader.ReadSubtree() ) );
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				return pointList.ToArray();
			}
		}

		/// <summary>
		/// A coordinate that fails to parse is logged and becomes 0, since TryParse zeroes its out
		/// value: Pos.X "abc" with Pos.Y "20" gives (0, 20).
		/// </summary>
		PointF ReadPosition( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				float x;
				float y;
				string xValue = subtreeReader.GetAttribute( "Pos.X" );
				string yValue = subtreeReader.GetAttribute( "Pos.Y" );
				if ( !float.TryParse( xValue, out x ) )
				{
					TraceWarning( Resources.PosXParseError, xValue );
				}
				if ( !float.TryParse( yValue, out y ) )
				{
					TraceWarning( Resources.PosYParseError, yValue );
				}
				return new PointF( x, y );
			}
		}

		/// <summary>
		/// Returns the element's text and reports whether Default is exactly "YES".
		/// </summary>
		string ReadPrefix( XmlReader subtreeReader, out bool isDefault )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				isDefault = subtreeReader.GetAttribute( "Default" ) == "YES";
				return subtreeReader.ReadElementContentAsString();
			}
		}

		/// <summary>
		/// The radii come from the last Position child, scaled from the file's units by 100: (500,
		/// 300) becomes (5, 3). Without a Position the result is (0, 0).
		/// </summary>
		PointF ReadRoundedRectangle( XmlReader subtreeReader, out bool isShaded )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				isShaded = subtreeReader.GetAttribute( "Shaded" ) == "YES";
				PointF radii = PointF.Empty;
				while ( subtreeReader.Read() )
				{
					if ( subtreeReader.NodeType == XmlNodeType.Element )
					{
						switch ( subtreeReader.Name )
						{
							case "Position":
								radii    = ReadPosition( subtreeReader.ReadSubtree() );
								radii.X /= 100; // in 1/100 th mm
								radii.Y /= 100;
								break;

							default:
								{
									IgnoreSubtree( subtreeReader.ReadSubtree() );
								}
								break;
						}
					}
				}
				return radii;
			}
		}

		/// <summary>
		/// A dimension that fails to parse is logged and becomes 0, mirroring ReadPosition.
		/// </summary>
		SizeF ReadSize( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
				float width;
				float height;
				string dWidthValue  = subtreeReader.GetAttribute( "Size.dX" );
				string dHeightValue = subtreeReader.GetAttribute( "Size.dY" );
				if ( !float.TryParse( dWidthValue, out width ) )
				{
					TraceWarning( Resources.DeltaXParseError, dWidthValue );
				}
				if ( !float.TryParse( dHeightValue, out height ) )
				{
					TraceWarning( Resources.DeltaYParseError, dHeightValue );
				}
				return new SizeF( width, height );
			}
		}

		/// <summary>
		/// Consumes the Union element without reading or counting its content.
		/// </summary>
		void ReadUnion( XmlReader subtreeReader, IDiagram diagram )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
			}
		}

		/// <summary>
		/// Consumes the User element without reading or counting its content.
		/// </summary>
		void ReadUser( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
			}
		}

		/// <summary>
		/// Consumes the UserGroup element without reading or counting its content.
		/// </summary>
		void ReadUserGroup( XmlReader subtreeReader )
		{
			subtreeReader.Read();
			using ( subtreeReader )
			{
			}
		}

		/// <summary>
		/// Adds each mapped diagram as a linked diagram of its item. Any failure stops the loop, is
		/// logged verbosely and rethrown wrapped, aborting the import; the map is cleared only
		/// after every link succeeded.
		/// </summary>
		void ResolveItemLinks()
		{
			try
			{
				foreach ( KeyValuePair< IPrimaryKey, string[] > itemLink in _unresolvedItemLinks )
				{
					IItem item = itemLink.Key.Load() as IItem;
					foreach ( string linkedModelElementId in itemLink.Value )
					{
						item.AddLinkedDiagram( GetElementIdMapping( linkedModelElementId ).Load() as IDiagram );
					}
				}
			}
			catch ( Exception exception )
			{
				TraceVerbose( Resources.ItemLinksResolveError, exception.Message );
				throw new Exception( Resources.ItemLinksResolveErrorEx, exception );
			}
			_unresolvedItemLinks.Clear();
		}

		/// <summary>
		/// Replaces each shape's placeholder item with the mapped definition. Each entry has its
		/// own try, so the error log names the exact AML id that failed before the wrapped
		/// exception aborts the import.
		/// </summary>
		void ResolveShapeItems()
		{
			foreach ( KeyValuePair< IPrimaryKey, string > shapeItem in _unresolvedShapeItems )
			{
				try
				{
					IShape shape = shapeItem.Key.Load() as IShape;
					shape.Item = GetElementIdMapping( shapeItem.Value ).Load() as IItem;
				}
				catch ( Exception exception )
				{
					TraceError( Resources.ShapeItemsResolveError, shapeItem.Value );
					TraceVerbose( Resources.ShapeItemsResolveError, exception.Message );
					throw new Exception( Resources.ShapeItemsResolveErrorEx, exception );
				}
			}
			_unresolvedShapeItems.Clear();
		}

		/// <summary>
		/// Sets the target item of each connection definition; a missing mapping aborts the import
		/// through the wrapped exception.
		/// </summary>
		void ResolveTargetItems()
		{
			try
			{
				foreach ( KeyValuePair< IPrimaryKey, string > itemTargetItem in _unresolvedTargetItems )
				{
					IItem item = itemTargetItem.Key.Load() as IItem;
					item.AddTargetItem( GetElementIdMapping( itemTargetItem.Value ).Load() as IItem );
				}
			}
			catch ( Exception exception )
			{
				TraceVerbose( Resources.TargetItemsResolveError, exception.Message );
				throw new Exception( Resources.TargetItemsResolveErrorEx, exception );
			}
			_unresolvedTargetItems.Clear();
		}

		/// <summary>
		/// Adds the target shape to each connection occurrence; a missing mapping aborts the import
		/// through the wrapped exception.
		/// </summary>
		void ResolveTargetShapes()
		{
			try
			{
				foreach ( KeyValuePair< IPrimaryKey, string > shapeTargetShape in _unresolvedTargetShapes )
				{
					IShape shape = shapeTargetShape.Key.Load() as IShape;
					shape.AddTargetShape( GetElementIdMapping( shapeTargetShape.Value ).Load() as IShape );
				}
			}
			catch ( Exception exception )
			{
				TraceVerbose( Resources.TargetShapesResolveError, exception.Message );
				throw new Exception( Resources.TargetShapesResolveErrorEx, exception );
			}
			_unresolvedTargetShapes.Clear();
		}

		/// <summary>
		/// Body of the import thread. Exceptions from DoImport are caught and stored instead of
		/// escaping, and the completion sequence below runs whether the import succeeded or failed.
		/// </summary>
		void Run()
		{
			IUserService userService = ServiceLocator.Current.GetService< IUserService >();
			using ( ThreadManager.CreateCurrentThreadContext() )
			{
				// we can run as fully qualified user if the caller decides to
				if ( AsyncState != null &&
					 AsyncState is IContext )
				{
					if ( userService != null )
					{
						ServiceLocator.Current.RegisterInstance< IUserService >(
							new FixedUserService( userService.CurrentUserName,
												  userService.CurrentUserEntity ) );
					}
					ServiceLocator.Current.RegisterInstance< IContextService >(
						new FixedContextService( AsyncState as IContext,
												 () => Role.Administrator ) );
				}

				// do the import
				try
				{
					CompletedSuccessfully = DoImport();
				}
				catch ( Exception exception )
				{
					// The cause is wrapped in AmlImporterException for the caller;
					// CompletedSuccessfully stays false.
					CatchedException = new AmlImporterException( exception );
					TraceError( Resources.AbortingImportError, exception.Message );
				}

				// Completion state is written before the handle is set, so a waiter woken by
				// AsyncWaitHandle already sees the final IsCompleted, CompletedSuccessfully and
				// CatchedException.
				IsCompleted = true;
				Storage = null; // It is important to reset the Storage in any case before the Set() event is called to prevent a race condition between the caller and important instances that count on the finalization of services in this thread.
				_waitHandle.Set();
				if ( _callback != null )
				{
					// The callback runs on a thread-pool thread after the wait handle is set,
					// receiving this operation as its IAsyncResult.
					ThreadPool.QueueUserWorkItem( state =>
					{
						if ( state is AsyncCallback )
						{
							( state as AsyncCallback ).Invoke( this );
						}
					}, _callback );
				}
			}
		}

		/// <summary>
		/// Stores the queues in a fixed order: folders, diagrams, items, shapes, other entities,
		/// attributes, displays. Each list is cleared right after it is stored; on failure the
		/// error is logged and rethrown, leaving the remaining lists untouched.
		/// </summary>
		void StoreAllDeferStoredStorables()
		{
			try
			{
				// we must store all transient primary entities first, cause they set the OriginKey
				Storage.StoreWithDependencies( _deferStoredFolders );
				_deferStoredFolders.Clear();
				Storage.StoreWithDependencies( _deferStoredDiagrams );
				_deferStoredDiagrams.Clear();
				Storage.StoreWithDependencies( _deferStoredItems );
				_deferStoredItems.Clear();
				Storage.StoreWithDependencies( _deferStoredShapes );
				_deferStoredShapes.Clear();
				Storage.StoreWithDependencies( _deferStoredOtherEntities );
				_deferStoredOtherEntities.Clear();
				Storage.StoreWithDependencies( _deferStoredAttributes );
				_deferStoredAttributes.Clear();
				Storage.StoreWithDependencies( _deferStoredAttributeDisplays );
				_deferStoredAttributeDisplays.Clear();
			}
			catch ( Exception exception )
			{
				TraceError( Resources.BufferedDataStoreError, exception.Message );
				throw;
			}
		}

		/// <summary>
		/// With defer the attribute is queued until the end of the AML element; otherwise it is
		/// stored at once. Every call in this class passes true.
		/// </summary>
		void StoreAttribute( IAttribute attribute, bool defer )
		{
			if ( defer )
			{
				_deferStoredAttributes.Add( attribute );
			}
			else
			{
				Storage.StoreWithDependencies( attribute );
			}
		}

		/// <summary>
		/// Same choice as StoreAttribute, for attribute displays; every call in this class passes
		/// true.
		/// </summary>
		void StoreAttributeDisplay( IAttributeDisplay attributeDisplay, bool defer )
		{
			if ( defer )
			{
				_deferStoredAttributeDisplays.Add( attributeDisplay );
			}
			else
			{
				Storage.StoreWithDependencies( attributeDisplay );
			}
		}

		/// <summary>
		/// C# picks among these overloads by the argument's compile-time type, so the queue an
		/// entity joins depends on the declared type of the variable passed; this one feeds the
		/// queue stored after shapes.
		/// </summary>
		void StoreEntity( IEntity entity, bool defer )
		{
			if ( defer )
			{
				// check for origin key duplicates (sometimes this happen, because ARIS 7.2 provides duplicates for attribute data)
				if ( !string.IsNullOrEmpty( entity.OriginKey ) )
				{
					// A repeated origin key is cleared and regenerated by EnsureOriginKey until
					// unique, and the final key is recorded; if two entities carry key K, the
					// second is stored under a newly generated key.
					while ( _originKeys.Contains( entity.OriginKey ) )
					{
						entity.OriginKey = string.Empty;
						StorageUtility.EnsureOriginKey( entity );
					}
					_originKeys.Add( entity.OriginKey );
				}

				// plan for storage
				_deferStoredOtherEntities.Add( entity );
			}
			else
			{
				Storage.StoreWithDependencies( entity );
			}
		}

		/// <summary>
		/// Folder variant of the origin-key check; folders go to the queue stored first.
		/// </summary>
		void StoreEntity( IFolder folder, bool defer )
		{
			if ( defer )
			{
				// check for origin key duplicates (sometimes this happen, because ARIS 7.2 provides duplicates for attribute data)
				if ( !string.IsNullOrEmpty( folder.OriginKey ) )
				{
					while ( _originKeys.Contains( folder.OriginKey ) )
					{
						folder.OriginKey = string.Empty;
						StorageUtility.EnsureOriginKey( folder );
					}
					_originKeys.Add( folder.OriginKey );
				}

				// plan for storage
				_deferStoredFolders.Add( folder );
			}
			else
			{
				Storage.StoreWithDependencies( folder );
			}
		}

		/// <summary>
		/// Diagram variant of the origin-key check; diagrams are stored right after folders.
		/// </summary>
		void StoreEntity( IDiagram diagram, bool defer )
		{
			if ( defer )
			{
				// check for origin key duplicates (sometimes this happen, because ARIS 7.2 provides duplicates for attribute data)
				if ( !string.IsNullOrEmpty( diagram.OriginKey ) )
				{
					while ( _originKeys.Contains( diagram.OriginKey ) )
					{
						diagram.OriginKey = string.Empty;
						StorageUtility.EnsureOriginKey( diagram );
					}
					_originKeys.Add( diagram.OriginKey );
				}

				// plan for storage
				_deferStoredDiagrams.Add( diagram );
			}
			else
			{
				Storage.StoreWithDependencies( diagram );
			}
		}

		/// <summary>
		/// Item variant of the origin-key check; items are stored after diagrams.
		/// </summary>
		void StoreEntity( IItem item, bool defer )
		{
			if ( defer )
			{
				// check for origin key duplicates (sometimes this happen, because ARIS 7.2 provides duplicates for attribute data)
				if ( !string.IsNullOrEmpty( item.OriginKey ) )
				{
					while ( _originKeys.Contains( item.OriginKey ) )
					{
						item.OriginKey = string.Empty;
						StorageUtility.EnsureOriginKey( item );
					}
					_originKeys.Add( item.OriginKey );
				}

				// plan for storage
				_deferStoredItems.Add( item );
			}
			else
			{
				Storage.StoreWithDependencies( item );
			}
		}

		/// <summary>
		/// Shape variant of the origin-key check; shapes are stored after items.
		/// </summary>
		void StoreEntity( IShape shape, bool defer )
		{
			if ( defer )
			{
				// check for origin key duplicates (sometimes this happen, because ARIS 7.2 provides duplicates for attribute data)
				if ( !string.IsNullOrEmpty( shape.OriginKey ) )
				{
					while ( _originKeys.Contains( shape.OriginKey ) )
					{
						shape.OriginKey = string.Empty;
						StorageUtility.EnsureOriginKey( shape );
					}
					_originKeys.Add( shape.OriginKey );
				}

				// plan for storage
				_deferStoredShapes.Add( shape );
			}
			else
			{
				Storage.StoreWithDependencies( shape );
			}
		}

		/// <summary>
		/// Prints every counter in the dictionary's enumeration order, including the aml:ignore
		/// entries from skipped elements.
		/// </summary>
		void TraceCounters()
		{
			TraceInformation( Resources.TraceImportCountersHeadline );
			foreach ( KeyValuePair< string, long > counter in _counters )
			{
				TraceInformation( Resources.TraceCountersInfoline, counter.Value, counter.Key );
			}
		}

		/// <summary>
		/// All four trace helpers do nothing when no plugin options were supplied; otherwise they
		/// forward the format and arguments to the event log at their level.
		/// </summary>
		void TraceError( string format, params object[] args )
		{
			_pluginOptions?.EventLog
						  .LogEvent( GetType(), TraceEventType.Error, 0, format, args );
		}

		void TraceInformation( string format, params object[] args )
		{
			_pluginOptions?.EventLog
						  .LogEvent( GetType(), TraceEventType.Information, 0, format, args );
		}

		void TraceVerbose( string format, params object[] args )
		{
			_pluginOptions?.EventLog
						  .LogEvent( GetType(), TraceEventType.Verbose, 0, format, args );
		}

		void TraceWarning( string format, params object[] args )
		{
			_pluginOptions?.EventLog
						  .LogEvent( GetType(), TraceEventType.Warning, 0, format, args );
		}

		/// <summary>
		/// Called by the progress stream with the byte count of each read; the total is kept in an
		/// int.
		/// </summary>
		void TrackStreamProgress( int numberOfBytesRead )
		{
			_numberOfBytesAlreadyRead += numberOfBytesRead;
		}
	}
}
