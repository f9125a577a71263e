namespace RxHeat.WPF.FxSample
{
    /// <summary>
    ///     The sample's start: opens MainWindow.xaml.
    /// </summary>
    public partial class App
    {
    }
}
