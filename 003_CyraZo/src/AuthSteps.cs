/*
 * Immutable record for one step, tying a TabItem to a title, two integers named for forward and
 * back moves, and two callbacks that receive the step itself. Every value is fixed at
 * construction.
 */
using System.Windows.Controls;

namespace CyraZo {
  internal class AuthSteps {
    /// <summary>
    /// This overload leaves OnLoadFunction null, so code that runs a step must check it before
    /// invoking.
    /// </summary>
    public AuthSteps(TabItem item, int goNext, int goBack, string title, System.Action<AuthSteps> mainFunction) {
      Item = item;
      GoNext = goNext;
      GoBack = goBack;
      Title = title;
      MainFunction = mainFunction;
      OnLoadFunction = null;
    }

    public AuthSteps(TabItem item, int goNext, int goBack, string title, System.Action<AuthSteps> mainFunction, System.Action<AuthSteps> onLoadFunction) {
      Item = item;
      GoNext = goNext;
      GoBack = goBack;
      Title = title;
      MainFunction = mainFunction;
      OnLoadFunction = onLoadFunction;
    }

    public TabItem Item { get; }

    public int GoNext { get; }

    public int GoBack { get; }

    public string Title { get; }

    public System.Action<AuthSteps> MainFunction { get; }

    public System.Action<AuthSteps> OnLoadFunction { get; }
  }
}
