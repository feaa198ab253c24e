namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Describes a related context that is custom to a template.
	/// </summary>
	public class CustomItem : GroupItem
	{
		/// <summary>
		/// Stored once at construction; every instance returns this key as its default text key.
		/// </summary>
		private readonly string _textKey;

		/// <summary>
		/// Initializes a new instance of the <see cref="CustomItem"/> class.
		/// </summary>
		/// <param name="textKey">The default text key of this item.</param>
		public CustomItem(string textKey)
		{
			_textKey = textKey;
		}

		/// <inheritdoc />
		public override string DefaultTextKey => _textKey;
	}
}
