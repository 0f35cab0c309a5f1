/*
 * Shows the license text and requires the user to accept it before continuing. On the first load
 * it sets the localized texts, loads the license from the step's stream as RTF or UTF-8 plain
 * text, and restores the acceptance saved under "License.Accepted" in the context. The checkbox
 * drives the Next button and writes its state back to the context on every change, and OnNext
 * checks it again before raising Next.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Winstaller.Core.Services;
using Winstaller.Core.Steps;

namespace Winstaller.Base.Steps
{
    public partial class LicenseStepView : StepViewBase
    {
        private readonly LicenseStep _step;
        private bool _isInitialized;

        public LicenseStepView(LicenseStep step)
        {
            InitializeComponent();
            _step = step;
            Step = step;
            Loaded += LicenseStepView_Loaded;
        }

        private void LicenseStepView_Loaded(object sender, RoutedEventArgs e)
        {
            // The texts and the document are built once, but the navigation buttons are reset on
            // every load so Next matches the current checkbox state.
            if (!_isInitialized)
            {
                Title = LocalizationManager.GetString("LicenseStep_Title");
                Header = LocalizationManager.GetString("LicenseStep_Title");
                HeaderTextBlock.Text = Header;
                AcceptCheckBox.Content = LocalizationManager.GetString("LicenseStep_AcceptTerms");

                // Load license content
                LoadLicenseContent();

                // Restore saved checkbox state if user navigated back to this step
                if (_step.Context?.Data != null && _step.Context.Data.TryGetValue("License.Accepted", out var saved) && bool.TryParse(saved, out bool accepted))
                {
                    AcceptCheckBox.IsChecked = accepted;
                }

                _isInitialized = true;
            }

            // Configure navigation buttons as per design specification
            this.IsBackVisible = true;
            this.IsBackEnabled = true;
            this.IsNextVisible = true;
            this.IsNextEnabled = AcceptCheckBox.IsChecked ?? false;
            this.IsCancelVisible = true;
            this.IsCancelEnabled = true;
            this.IsFinishVisible = false;
        }

        /// <summary>
        /// A null stream or any failure ends in an empty document, and failures are logged as a
        /// warning when an ILogger service exists.
        /// </summary>
        private void LoadLicenseContent()
        {
            try
            {
                using (var stream = _step.GetLicenseStream())
                {
                    if (stream == null)
                    {
                        SetEmptyLicense();
                        return;
                    }

                    // Load RTF licenses with formatting, falling back to plain text.
                    FlowDocument doc = new FlowDocument();
                    TextRange range = new TextRange(doc.ContentStart, doc.ContentEnd);

                    if (_step.IsRtfFormat())
                    {
                        try
                        {
                            // If RTF parsing fails, the stream is rewound and its whole content is
                            // shown as plain text in one paragraph. A stream that cannot seek
                            // fails here and reaches the outer catch.
                            range.Load(stream, DataFormats.Rtf);
                        }
                        catch
                        {
                            stream.Seek(0, SeekOrigin.Begin);
                            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                            {
                                doc = new FlowDocument(new Paragraph(new Run(reader.ReadToEnd())));
                            }
                        }
                    }
                    else
                    {
                        using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                        {
                            doc = new FlowDocument(new Paragraph(new Run(reader.ReadToEnd())));
                        }
                    }

                    // Applied to whichever document was produced, either the parsed RTF or the
                    // plain-text fallback.
                    doc.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
                    doc.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
                    doc.FontSize = 13;

                    LicenseRichTextBox.Document = doc;
                }
            }
            catch (Exception ex)
            {
                _step.Context?.GetService<Winstaller.Sdk.ILogger>()?.Warning($"Failed to load license resource: {ex.Message}");
                SetEmptyLicense();
            }
        }

        private void SetEmptyLicense()
        {
            var doc = new FlowDocument(new Paragraph(new Run(string.Empty)));
            doc.Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush");
            LicenseRichTextBox.Document = doc;
        }

        /// <summary>
        /// Keeps Next enabled only while accepted and persists the choice as lowercase
        /// "true"/"false" so the Loaded handler can restore it.
        /// </summary>
        private void AcceptCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            bool isChecked = AcceptCheckBox.IsChecked ?? false;
            IsNextEnabled = isChecked;

            // Persist the acceptance choice in the wizard context
            if (_step.Context?.Data != null)
            {
                _step.Context.Data["License.Accepted"] = isChecked.ToString().ToLowerInvariant();
            }
        }

        public override void OnNext()
        {
            // Guards against Next being invoked while the terms are not accepted, showing a
            // warning and staying on this step.
            if (AcceptCheckBox.IsChecked != true)
            {
                AlertDialog.Show(
                    System.Windows.Window.GetWindow(this),
                    LocalizationManager.GetString("LicenseStep_MustAcceptText"),
                    LocalizationManager.GetString("LicenseStep_MustAcceptTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            _step.RaiseNext();
        }

        public override void OnBack()
        {
            _step.RaiseBack();
        }

        public override void OnCancel()
        {
            _step.RaiseCanceled();
        }
    }
}
