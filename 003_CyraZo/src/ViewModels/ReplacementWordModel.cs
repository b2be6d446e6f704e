namespace CyraZo.ViewModels
{
    /// <summary>
    /// One word replacement rule; only checked rules are applied.
    /// </summary>
    public class ReplacementWordModel : NotifyBaseClass
    {
        private bool _isChecked;

        public bool IsChecked
        {
            get => _isChecked;
            set => SetField(ref _isChecked, value);
        }

        public string OriginWord { get; set; }

        public string ReplacementWord { get; set; }
    }
}
