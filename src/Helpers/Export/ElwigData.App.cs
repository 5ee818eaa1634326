using Elwig.Services;

namespace Elwig.Helpers.Export;

// Kept apart from ElwigData.cs: the members that name App and the dialogs (the interactive import).
public static partial class ElwigData {
    static partial void AskUser(string title, string text, ref bool answer) => answer = InteractionService.AskContinue(title, text);
    static partial void ShowUser(string title, string text) => InteractionService.ShowInformation(title, text);
    static partial void HintContextChange() => App.HintContextChange();
}
