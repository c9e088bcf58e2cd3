/*
 * A text block that forces its text to upper case while its typography asks for small or petite
 * capitals, checking on each text change and on load.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace WelleNia
{
    public partial class TextBlock : System.Windows.Controls.TextBlock
    {
        public TextBlock()
        {
            InitializeComponent();
            // The descriptor reports every change to Text, including those made by bindings.
            var descriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, this.GetType());
            descriptor?.AddValueChanged(this, OnTextProxyChanged);
            // The descriptor holds its handlers strongly, so they are dropped while the control is
            // unloaded, and added back, once, with the text checked again when it is loaded.
            Unloaded += (s, e) => descriptor?.RemoveValueChanged(this, OnTextProxyChanged);
            Loaded += (s, e) =>
            {
                // Removing first keeps the handler from being attached twice, since the
                // constructor already added it before the first load.
                descriptor?.RemoveValueChanged(this, OnTextProxyChanged);
                descriptor?.AddValueChanged(this, OnTextProxyChanged);
                OnTextProxyChanged(this, e);
            };
        }

        private void OnTextProxyChanged(object sender, EventArgs e)
        {
            switch (Typography.Capitals)
            {
                case System.Windows.FontCapitals.AllSmallCaps:
                case System.Windows.FontCapitals.AllPetiteCaps:
                case System.Windows.FontCapitals.PetiteCaps:
                case System.Windows.FontCapitals.SmallCaps:
                    string capStr = Text.ToUpper();
                    // SetCurrentValue leaves a binding in place, and the comparison stops
                    // recursion: the change raises this handler again, which finds the text
                    // already upper case.
                    if (Text != capStr) this.SetCurrentValue(TextBlock.TextProperty, capStr);
                        break;
            }
        }
    }
}
