using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
  /// <summary>
  ///   A dialog that the client opens after an action has run (ViewContentActionResult.OpenDialogInformation): the
  ///   selection it shows, its title and description, and the action the client runs again once the dialog closes.
  /// </summary>
  public class DialogInformation
  {
    public DialogInformation(FacetViewSelection selection)
    {
      Selection = selection;
    }

    /// <summary>
    ///   The assembly-qualified type name of the action to run again after the dialog has been closed; null runs none.
    /// </summary>
    public string ActionDefinitionImplementation { get; set; }

    public string Description { get; set; }

    public FacetViewSelection Selection { get; }

    public string Title { get; set; }
  }
}
