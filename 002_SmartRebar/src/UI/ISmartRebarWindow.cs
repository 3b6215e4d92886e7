using SmartRebar.Infrastructure;

namespace SmartRebar.UI
{
    // What the handler needs of its window: the log pane, and a refresh after each request. MainWindow is the WPF one;
    // the handler holds it through this so that its jobs run where WPF can't (the example, the tests).
    public interface ISmartRebarWindow
    {
        void AppendLog(string text);
        void OnRequestCompleted(SmartRebarRequestId request);
    }
}
