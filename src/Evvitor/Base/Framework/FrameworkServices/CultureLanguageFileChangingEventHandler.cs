/*
 * Takes an uploaded language file for a culture entity and reads its first linked file as UTF-8
 * XML. It stores the parsed localization strings on the entity under the culture's two-letter
 * language code. A wrong input type, no LCID, no current context or an unreadable file each keep
 * the old value. After storing, the context is compiled before the new value is returned.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;
using IContext = Evvitor.Base.Framework.Services.ContextService.IContext;
using IContextService = Evvitor.Base.Framework.Services.ContextService.IContextService;
using IEntity = Evvitor.Base.Framework.IEntity;
using Link = Evvitor.Base.Framework.Utilities.Link;
using Strings = Evvitor.Base.Framework.FrameworkServices.Configuration.Localization.Strings;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class CultureLanguageFileChangingEventHandler : IAttributeChangingEventHandler
  {
    #region Public methods and operators

    /// <inheritdoc />
    public object OnValueChange(
      IEntity entity,
      string type,
      CultureInfo culture,
      object oldValue,
      object inputValue,
      HashSet<IEntity> changedEntities = null)
    {
      if (!(inputValue is LinksValue value))
        return oldValue;
      // -1 is the fallback when no LCID is stored, and it ends the change.
      int lcid = entity.GetAttributeValue<int>("ATX_LCID", -1, CultureInfo.InvariantCulture);
      if (lcid == -1)
        return oldValue;
      CultureInfo cultureInfo = CultureInfo.GetCultureInfo(lcid);
      if (cultureInfo == null)
        return oldValue;
      IContext context =
        ServiceLocator.Current.GetService<IContextService>()
          ?.Current;
      if (context == null)
        return oldValue;
      // Only the first link is used; any further links in the upload are ignored.
      Link linkValue = value.Links.FirstOrDefault();
      string text = null;
      if (LinksValue.TryGetFileData(context, linkValue, out byte[] data, out string _, out string _))
        text = Encoding.UTF8.GetString(data);
      // If file data could not be read, the upload is ignored.
      if (text == null)
        return oldValue;
      Strings localizationData = text.FromXml<Strings>();
      // Keyed by two-letter code, so LCID 1031 (de-DE) and 3079 (de-AT) both store under "de" and
      // overwrite each other.
      entity.Storage.SetObject(cultureInfo.TwoLetterISOLanguageName, localizationData);
      // Compile runs after SetObject so that it sees the newly stored strings.
      context.Compile();
      return inputValue;
    }
    #endregion
  }
}
