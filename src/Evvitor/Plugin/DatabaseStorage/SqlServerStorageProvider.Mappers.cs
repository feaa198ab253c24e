namespace Evvitor.Plugin.DatabaseStorage
{
	/// <summary>
	/// Provides a storage provider implementation that is able to store and
	/// retrieve models to and from a Microsoft SQL Server Database instance.
	/// </summary>
	public sealed partial class SqlServerStorageProvider :
		DbStorageProvider
	{
	}
}

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.RefitInternalGenerated {
	using System;
	using System.Diagnostics.CodeAnalysis;

	/// <summary>
	/// Mark elements as "preserved", meaning that they will not be linked away during linking/shrinking of the app
	/// This is useful for marking classes we need to use when they aren't explicitly used (only through reflection)
	/// </summary>
	/// <seealso cref="https://github.com/reactiveui/refit/blob/b34bd3d0b5414d330f9af79895b71b3e4ab41356/Refit/Preserve.cs"/>
	[ExcludeFromCodeCoverage]
	[AttributeUsage(
		 AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate)]
	internal sealed class PreserveAttribute : Attribute {
		/// <summary>
		/// Marks all members in this type as being preserved
		/// </summary>
		public bool AllMembers;

		/// <summary>
		/// If true, the symbol is preserved only if required by one of its containing types, e.g. a field or a method's parameter of the symbol type.
		/// </summary>
		public bool Conditional;
	}
}

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
	using System;
using System.Collections.Generic;
using System.Data;

	using Evvitor.Plugin.DatabaseStorage.StorableTypes;

	using Microsoft.SqlServer.Server;
	using System.Linq;

	/// <summary>
	/// Maps the C# .NET CLI types:
	/// System.String/System.DateTime/System.Int32/System.Boolean
	/// to the SQL Server CLR types:
	/// NVARCHAR/DATETIME/INT/BIT
	///
	/// This maps the attribute to a
	/// dbo.[evvitor.AttributeList]
	/// table valued parameter
	/// </summary>
	public class AttributeListMapper :
		CollectionMapperBase<DbAttribute>
	{
		private const string TYPENAME = "evvitor.AttributeList";

		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="AttributeListMapper"/> class.
		/// </summary>
		/// <param name="attributes">The attributes to map.</param>
		public AttributeListMapper(IEnumerable<DbAttribute> attributes)
			: base(attributes)
		{
		}

		/// <summary>
		/// Gets the name of the SQL type as defined with CREATE TYPE.
		/// </summary>
		public override string TypeName => TYPENAME;

		/// <inheritdoc />
		protected override IEnumerable<SqlMetaData> BuildMetaData()
		{
			yield return new SqlMetaData(
				"EntityKey",
				SqlDbType.UniqueIdentifier);
			yield return new SqlMetaData( // Null
				"Type",
				SqlDbType.NVarChar,
				255);
			yield return new SqlMetaData(
				"LCID",
				SqlDbType.Int);
			yield return new SqlMetaData( // NULL
				"DataType",
				SqlDbType.NVarChar,
				-1);
			yield return new SqlMetaData( // NULL
				"Value",
				SqlDbType.NVarChar,
				-1);
			yield return new SqlMetaData( // NULL
				"PlainTextValue",
				SqlDbType.NVarChar,
				-1);
		}

		/// <summary>
		/// Columns whose setter is skipped are left unset in the fresh record, so they are sent as
		/// NULL.
		/// </summary>
		protected override void SetMetaData(
			SqlDataRecord record,
			DbAttribute item)
		{
			// Column ordinals here must match the order of the columns yielded by BuildMetaData;
			// reordering one without the other writes values into the wrong columns.
			record.SetGuid(0, item.EntityKey);
			if (item.Type != null)
			{
				record.SetString(1, item.Type);
			}
			// Culture must be non-null; its LCID is always written, so the LCID column is never
			// NULL.
			record.SetInt32(2, item.Culture.LCID);
			if (item.DataType != null)
			{
				record.SetString(3, item.DataType);
			}
			if (item.SerializedValue != null)
			{
				record.SetString(4, item.SerializedValue);
			}
			// An empty or whitespace-only plain text value is sent as NULL, not as an empty
			// string, unlike the other string columns, which send empty strings as they are.
			if (String.IsNullOrWhiteSpace(item.PlainTextValue) == false)
			{
				record.SetString(5, item.PlainTextValue);
			}
		}
	}
}

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.SqlServer.Server;

/// <summary>
/// Maps a .NET System.Collections.Generic.IEnumerable to a type
/// DataRecord
/// </summary>
public abstract class CollectionMapperBase<T> :
	IEnumerable<SqlDataRecord>,
	ISqlTypeName
{
	/// <inheritdoc/>
	public abstract string TypeName { get; }

	/// <summary>
	/// Builds the meta data for a SqlParameter.
	/// </summary>
	/// <returns>An <see cref="IEnumerable{T}"/> of one row collection</returns>
	protected abstract IEnumerable<SqlMetaData> BuildMetaData();

	/// <summary>
	/// Sets the meta data within the <see cref="SqlDataRecord"/>.
	/// </summary>
	/// <param name="record">The data record object.</param>
	/// <param name='item'>The item that will be adapted and set as data.</param>
	protected abstract void SetMetaData(SqlDataRecord record, T item);

	protected CollectionMapperBase(IEnumerable<T> source)
	{
		this.Source = source;
	}

	#region Internal collection interface exposure

	protected IEnumerable<T> Source { get; private set; }

	/// <summary>
	/// Each call starts a new enumeration of Source, so a lazy source is re-read every time the
	/// parameter is enumerated.
	/// </summary>
	public IEnumerator<SqlDataRecord> GetEnumerator() => this.Enumerate();

	IEnumerator IEnumerable.GetEnumerator() => this.Enumerate();

	#endregion

	#region Implementation

	private IEnumerator<SqlDataRecord> Enumerate()
	{
		// A null source enumerates as zero rows instead of throwing.
		if (this.Source != null)
		{
			// Metadata is built once per enumeration and shared by every row, so each record has
			// the same column layout; it is built only when the source is non-null.
			var metadata = this.BuildMetaData().ToArray();
			foreach (var item in this.Source)
			{
				// A fresh record is created for each item, because a yielded row is handed to the
				// caller and must not be overwritten by the next item.
				var row = new SqlDataRecord(metadata);
				this.SetMetaData(row, item);
				yield return row;
			}
		}
	}

	#endregion
}
}

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using System.Collections.Generic;
using System.Data;
using Microsoft.SqlServer.Server;

/// <summary>
/// Maps the C# .NET CLI types:
/// System.String/System.DateTime/System.Int32/System.Boolean/
/// to the SQL server CLR types:
/// NVARCHAR/DATETIME/INT/BIT
///
/// This maps the [evvitor.Attribute]
/// table valued parameter
/// </summary>
public class EntityAttributesMapper :
	CollectionMapperBase<DbAttribute>
{
	private const string TYPENAME = "evvitor.Attribute";

	/// <summary>
	/// Initializes a new instance of the
	/// <see cref="EntityAttributesMapper"/> class.
	/// </summary>
	/// <param name="attributes">The attributes to adapt</param>
	public EntityAttributesMapper(IEnumerable<DbAttribute> attributes)
		: base(attributes)
	{
	}

	/// <inheritdoc/>
	public override string TypeName => TYPENAME;

	/// <inheritdoc/>
	protected override IEnumerable<SqlMetaData> BuildMetaData()
	{
		yield return new SqlMetaData(
			"Type",
			SqlDbType.NVarChar,
			255);
		yield return new SqlMetaData(
			"LCID",
			SqlDbType.Int);
		yield return new SqlMetaData( // NULL
			"DataType",
			SqlDbType.NVarChar,
			-1);
		yield return new SqlMetaData(
			"Value",
			SqlDbType.NVarChar,
			-1);
	}

	/// <inheritdoc />
	protected override void SetMetaData(
		SqlDataRecord record,
		DbAttribute item)
	{
		// Type is written without a null check, so it is expected to be non-null here, matching
		// the unmarked Type column.
		record.SetString(0, item.Type);
		record.SetInt32(1, item.Culture.LCID);
		if (item.DataType != null)
		{
			record.SetString(2, item.DataType);
		}
		if (item.SerializedValue != null)
		{
			record.SetString(3, item.SerializedValue);
		}
	}
}
}

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using System.Collections.Generic;
using System.Data;
using Microsoft.SqlServer.Server;
using Evvitor;

/// <summary>
/// Maps the C# .NET CLI types:
/// System.String/System.DateTime/System.Int32/System.Boolean
/// to the SQL Server CLR types:
/// NVARCHAR/DATETIME/INT/BIT
///
/// This maps the list of entities to a
/// dbo.[evvitor.EntityList]
/// table valued parameter
/// </summary>
public class EntityListMapper :
	CollectionMapperBase<DbEntity>
{
	private const string TYPENAME = "evvitor.EntityList";

	/// <summary>
	/// Initializes a new instance of the <see cref="EntityListMapper"/> class.
	/// </summary>
	/// <param name="items">The items used in the parameter.</param>
	public EntityListMapper(IEnumerable<DbEntity> items) :
		base(items.DistinctBy(x => x.EntityKey))
	{
	}

	/// <inheritdoc/>
	public override string TypeName => TYPENAME;

	/// <inheritdoc />
	protected override IEnumerable<SqlMetaData> BuildMetaData()
	{
		yield return new SqlMetaData(
			"EntityKey",
			SqlDbType.UniqueIdentifier);
		yield return new SqlMetaData( // Null
			"OriginApp",
			SqlDbType.NVarChar,
			255);
		yield return new SqlMetaData( // Null
			"OriginKey",
			SqlDbType.NVarChar,
			255);
		yield return new SqlMetaData( // Null
			"EntityType",
			SqlDbType.VarChar,
			10);
		yield return new SqlMetaData( // Null
			"Type",
			SqlDbType.NVarChar,
			255);
		yield return new SqlMetaData( // Null
			"Kind",
			SqlDbType.Int);
		yield return new SqlMetaData( // Null
			"ItemKey",
			SqlDbType.UniqueIdentifier);
		yield return new SqlMetaData( // Null
			"DiagramKey",
			SqlDbType.UniqueIdentifier);
		// ReleaseVersionKey has no Null marker, but SetMetaData leaves it NULL when the entity has
		// no release version key.
		yield return new SqlMetaData(
			"ReleaseVersionKey",
			SqlDbType.UniqueIdentifier);
	}

	/// <inheritdoc />
	protected override void SetMetaData(
		SqlDataRecord record,
		DbEntity item)
	{
		record.SetGuid(0, item.EntityKey);
		if (item.OriginApp != null)
		{
			record.SetString(1, item.OriginApp);
		}
		if (item.OriginKey != null)
		{
			record.SetString(2, item.OriginKey);
		}
		// The cast selects the StorableType member as declared on DbStorable, which may differ
		// from a member of the same name on DbEntity.
		var storableType = ((DbStorable)item).StorableType;
		if (string.IsNullOrWhiteSpace(storableType) == false)
		{
			record.SetString(3, storableType);
		}

		var type = item.Type;
		if (string.IsNullOrWhiteSpace(type) == false)
		{
			record.SetString(4, type);
		}

		// Kind is filled only for DbItem instances; other entities leave it NULL.
		if (item is DbItem i)
		{
			// The Kind enum is sent as its underlying integer value, so renumbering the enum
			// changes the stored data.
			record.SetInt32(5, (int)i.Kind);
		}

		// Item and diagram keys are filled only for DbShape instances, and only when each key has
		// a value.
		if (item is DbShape s)
		{
			if (s.ItemEntityKey.HasValue)
			{
				record.SetGuid(6, s.ItemEntityKey.Value);
			}
			if (s.DiagramEntityKey.HasValue)
			{
				record.SetGuid(7, s.DiagramEntityKey.Value);
			}
		}
		if (item.ReleaseVersionEntityEntityKey.HasValue)
		{
			record.SetGuid(8, item.ReleaseVersionEntityEntityKey.Value);
		}
	}
}
}
