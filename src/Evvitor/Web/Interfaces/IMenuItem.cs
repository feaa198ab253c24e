/*
 * Describes a menu entry as a service: its id, text keys, placement, behaviour, client scripts,
 * role and tag filters, and nested children. Enums here say where an entry appears, what data it
 * works on, what activating it does and which control it renders as. Children and
 * DisplayOnlyForModelInterfaces are left out of both JSON and XML serialization, so serialized
 * items carry neither nesting nor interface lists.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Web.Interfaces {
    public interface IMenuItem : IService {
        string AccessKey { get; }
        MenuItemActionType ActionType { get; }
        string CanExecuteScript { get; }

        [JsonIgnore]
        [XmlIgnore]
        IEnumerable<IMenuItem> Children { get; }

        string ConfirmScript { get; }
        string CssClass { get; }
        MenuItemDataContext DataContext { get; }
        string DescriptionKey { get; }
        string DialogCssClass { get; }

        [JsonIgnore]
        [XmlIgnore]
        List<Type> DisplayOnlyForModelInterfaces { get; }
        IEnumerable<string> FilterTags { get; }
        Guid Id { get; }
        string ImageUrl { get; }
        string InitializeScript { get; }
        MenuItemLocations Locations { get; }
        int Order { get; }
        IEnumerable<string> Roles { get; }
        string TitleKey { get; }
        MenuItemType Type { get; }
        object UrlFormat { get; }
    }

    /// <summary>
    /// Locations combine as flags; for example, Toolbar | Footer gives 3. No member has the value
    /// 4.
    /// </summary>
    [Flags]
    public enum MenuItemLocations {
        Toolbar = 1,
        Footer = 2,
        Navigation = 8,
        ContentTab = 16,
        Details = 32,
        UserDialog = 64,
        Header = 128,
        SidebarMenu = 256
    }

    public enum MenuItemDataContext {
        None = 0,
        HierarchicalElement = 1,
        FlatElement = 2,
        DiagramElement = 3
    }

    /// <summary>
    /// This enum is not marked [Flags], yet each non-zero value is a distinct power of two.
    /// </summary>
    public enum MenuItemActionType {
        None = 0,
        Navigate = 1,
        Dialog = 2,
        ClientScript = 4,
        OnDemandInContentTab = 8,
        OpenInNewWindow = 16,
        Clipboard = 32,
        ModalDialogWindow = 64,
        PublicPlugin = 128
    }

    public enum MenuItemType {
        Button = 0,
        Textbox = 1,
        TextForm = 2,
        DropDown = 3,
        Label = 4,
        Separator = 5,
        Text = 6,
        Container = 7
    }
}
