/*
 * A named option for selection lists; it stays enabled unless IsEnabled is set to false.
 */
namespace WF5220_InstrumentPanel
{
    public class SelectableOption
    {
        public string Name { get; set; }
        public bool IsEnabled { get; set; } = true;
    }
}
