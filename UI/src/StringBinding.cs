/*
 * Holds one nullable text value, written through the base class's SetProperty, with constructors
 * for empty, given and copied text.
 */
using System;

namespace UI
{
    [Serializable]
    public class StringBinding : BindableBase
    {
        private string? _text;
        public string? Text
        {
            get => _text;
            set => SetProperty(ref _text, value);
        }

        #region Constructors
        public StringBinding() { }
        public StringBinding(string text)
        {
            Text = text;
        }
        public StringBinding(StringBinding stringBinding)
        {
            Text = stringBinding.Text;
        }
        #endregion
    }
}
