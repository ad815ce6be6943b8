/*
 * Translates the visible text of WPF windows from Chinese source strings into Uyghur and back,
 * using exact pairs from two embedded JSON resources plus placeholder templates, and switches text
 * direction, alignment and fonts to match. The constructor loads the tables and the saved choice;
 * SetLanguage saves the new choice, refreshes the shared font resource, walks every open window
 * and then raises LanguageChanged. The walk stores each element's Chinese original in attached
 * properties, so switching back restores it instead of reusing translated text. A reverse table
 * maps already-translated text back to its Chinese key, so text assigned while in Uyghur can still
 * be recovered. Static helpers let other code set text through the running App's service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json.Linq;

namespace DraviDex.Desktop
{
    public sealed class UiLocalizationService
    {
        /// <summary>
        /// These attached properties keep each element's Chinese value, so every pass translates
        /// from the original rather than from text that is already translated.
        /// </summary>
        private static readonly DependencyProperty OriginalTextProperty =
            DependencyProperty.RegisterAttached("OriginalText", typeof(string), typeof(UiLocalizationService));

        private static readonly DependencyProperty OriginalContentProperty =
            DependencyProperty.RegisterAttached("OriginalContent", typeof(string), typeof(UiLocalizationService));

        private static readonly DependencyProperty OriginalHeaderProperty =
            DependencyProperty.RegisterAttached("OriginalHeader", typeof(string), typeof(UiLocalizationService));

        private static readonly DependencyProperty OriginalTitleProperty =
            DependencyProperty.RegisterAttached("OriginalTitle", typeof(string), typeof(UiLocalizationService));

        private static readonly DependencyProperty OriginalToolTipProperty =
            DependencyProperty.RegisterAttached("OriginalToolTip", typeof(string), typeof(UiLocalizationService));

        /// <summary>
        /// Holds the alignment a TextBlock had before Uyghur mode replaced it, so returning to
        /// Chinese can put it back.
        /// </summary>
        private static readonly DependencyProperty OriginalTextAlignmentProperty =
            DependencyProperty.RegisterAttached("OriginalTextAlignment", typeof(TextAlignment), typeof(UiLocalizationService));

        private static readonly DependencyProperty OriginalFontFamilyProperty =
            DependencyProperty.RegisterAttached("OriginalFontFamily", typeof(FontFamily), typeof(UiLocalizationService));

        private static readonly DependencyProperty OriginalHintProperty =
            DependencyProperty.RegisterAttached("OriginalHint", typeof(string), typeof(UiLocalizationService));

        /// <summary>
        /// Chinese-to-Uyghur exact pairs; entries from the second resource overwrite legacy entries
        /// with the same Chinese text.
        /// </summary>
        private readonly Dictionary<string, string> _translations;
        /// <summary>
        /// Uyghur-to-Chinese lookup used to recover the original from text that has already been
        /// translated.
        /// </summary>
        private readonly Dictionary<string, string> _reverseTranslations;
        private readonly List<TemplateTranslation> _templates;
        private readonly UiLanguageStore _store;

        public UiLocalizationService(UiLanguageStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            _store = store;
            _translations = LoadTranslations();
            // The reverse table is derived from the forward table, so it must be built after it;
            // Current must be loaded before the font resource is set because the font choice reads
            // it.
            _reverseTranslations = BuildReverseTranslations(_translations);
            _templates = LoadTemplates();
            Current = store.Load();
            UpdateActiveFontResource();
        }

        public UiLanguage Current { get; private set; }

        public event EventHandler LanguageChanged;

        public void SetLanguage(UiLanguage language)
        {
            // Re-selecting the current language does nothing: no save, no window walk and no
            // event.
            if (Current == language)
            {
                return;
            }

            Current = language;
            _store.Save(language);
            UpdateActiveFontResource();
            // Without a running WPF application only the stored choice, the font state and the
            // event are affected.
            if (Application.Current != null)
            {
                foreach (Window window in Application.Current.Windows)
                {
                    Apply(window);
                }
            }

            EventHandler handler = LanguageChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Apply(Window window)
        {
            if (window == null)
            {
                return;
            }

            // A fresh set per call stops an element reached through both the logical and the
            // visual tree from being processed twice.
            HashSet<DependencyObject> visited = new HashSet<DependencyObject>();
            ApplyObject(window, visited);
        }

        public string Translate(string chinese)
        {
            // In Chinese mode text is returned unchanged, since the originals are Chinese.
            if (Current != UiLanguage.Uyghur || string.IsNullOrWhiteSpace(chinese))
            {
                return chinese;
            }

            string exact;
            if (_translations.TryGetValue(chinese, out exact))
            {
                return exact;
            }

            // Templates are tried longest source first and the first match wins; passing Translate
            // lets flagged placeholders recurse through exact lookup and templates. For a source
            // "A{n}B" with translation "X{n}Y", the input "A12B" captures "12" and yields "X12Y".
            foreach (TemplateTranslation template in _templates)
            {
                Match match = template.Pattern.Match(chinese);
                if (match.Success)
                {
                    return template.Render(match, new Func<string, string>(Translate));
                }
            }

            return chinese;
        }

        public static string TranslateCurrent(string value)
        {
            App app = Application.Current as App;
            // When the running application is not an App the value comes back untranslated.
            return app == null ? value : app.Localization.Translate(value);
        }

        public static void SetText(TextBlock target, string original)
        {
            if (target == null)
            {
                return;
            }

            // The argument may already be a Uyghur string; recovering it first keeps the stored
            // original Chinese.
            string recovered = RecoverOriginalForCurrentApplication(original);
            target.SetValue(OriginalTextProperty, recovered);
            App app = Application.Current as App;
            if (app == null)
            {
                target.Text = recovered;
                return;
            }

            target.Text = app.Localization.Translate(recovered);
            if (app.Localization.Current == UiLanguage.Uyghur)
            {
                // On the first Uyghur pass the current alignment is saved; centered text stays
                // centered and anything else becomes right-aligned, so Left turns into Right and
                // is restored to Left in Chinese mode.
                object oldAlignment = target.GetValue(OriginalTextAlignmentProperty);
                if (target.ReadLocalValue(OriginalTextAlignmentProperty) == DependencyProperty.UnsetValue)
                {
                    target.SetValue(OriginalTextAlignmentProperty, target.TextAlignment);
                    oldAlignment = target.TextAlignment;
                }

                target.TextAlignment = oldAlignment is TextAlignment
                    && ((TextAlignment)oldAlignment) == TextAlignment.Center
                        ? TextAlignment.Center
                        : TextAlignment.Right;
                target.FlowDirection = FlowDirection.RightToLeft;
            }
            else
            {
                target.FlowDirection = FlowDirection.LeftToRight;
                object alignment = target.ReadLocalValue(OriginalTextAlignmentProperty);
                if (alignment is TextAlignment)
                {
                    target.TextAlignment = (TextAlignment)alignment;
                }
            }
        }

        public static void SetContent(ContentControl target, string original)
        {
            if (target == null)
            {
                return;
            }

            string recovered = RecoverOriginalForCurrentApplication(original);
            target.SetValue(OriginalContentProperty, recovered);
            App app = Application.Current as App;
            target.Content = app == null ? recovered : app.Localization.Translate(recovered);
        }

        public static void SetToolTip(FrameworkElement target, string original)
        {
            if (target == null)
            {
                return;
            }

            string recovered = RecoverOriginalForCurrentApplication(original);
            target.SetValue(OriginalToolTipProperty, recovered);
            App app = Application.Current as App;
            target.ToolTip = app == null ? recovered : app.Localization.Translate(recovered);
        }

        /// <summary>
        /// Handles one element, then recurses into its logical and visual children; the checks
        /// below are independent, so one element can have its content, tooltip, hint and font
        /// handled in the same pass.
        /// </summary>
        private void ApplyObject(DependencyObject value, HashSet<DependencyObject> visited)
        {
            if (value == null || !visited.Add(value))
            {
                return;
            }

            Window window = value as Window;
            if (window != null)
            {
                string title = NormalizeOriginal(window, OriginalTitleProperty, window.Title);
                window.Title = ApplyText(window, OriginalTitleProperty, title);
                window.FontFamily = ActiveFontFamily();
            }

            TextBlock block = value as TextBlock;
            // Bound text that goes through LocalizedTextConverter is refreshed by re-running the
            // binding; other bound text is left alone, because assigning Text would replace the
            // binding.
            if (block != null && BindingOperations.IsDataBound(block, TextBlock.TextProperty))
            {
                BindingExpression expression = block.GetBindingExpression(TextBlock.TextProperty);
                if (expression != null && expression.ParentBinding.Converter is LocalizedTextConverter)
                {
                    expression.UpdateTarget();
                }
            }
            else if (block != null && block.TemplatedParent == null)
            {
                string original = NormalizeOriginal(block, OriginalTextProperty, block.Text);
                block.Text = ApplyText(block, OriginalTextProperty, original);
                if (Current == UiLanguage.Uyghur)
                {
                    object oldAlignment = block.GetValue(OriginalTextAlignmentProperty);
                    if (block.ReadLocalValue(OriginalTextAlignmentProperty) == DependencyProperty.UnsetValue)
                    {
                        block.SetValue(OriginalTextAlignmentProperty, block.TextAlignment);
                        oldAlignment = block.TextAlignment;
                    }

                    block.TextAlignment = oldAlignment is TextAlignment
                        && ((TextAlignment)oldAlignment) == TextAlignment.Center
                            ? TextAlignment.Center
                            : TextAlignment.Right;
                    block.FlowDirection = FlowDirection.RightToLeft;
                }
                else
                {
                    block.FlowDirection = FlowDirection.LeftToRight;
                    object alignment = block.ReadLocalValue(OriginalTextAlignmentProperty);
                    if (alignment is TextAlignment)
                    {
                        block.TextAlignment = (TextAlignment)alignment;
                    }
                }
            }

            // TextBlock is not a Control, so it needs its own font path.
            TextBlock textBlock = value as TextBlock;
            if (textBlock != null)
            {
                ApplyLanguageFont(textBlock);
            }
            else
            {
                Control control = value as Control;
                if (control != null)
                {
                    ApplyControlLanguageFont(control);
                }
            }

            ContentControl content = value as ContentControl;
            // Window content is the root element and its title is handled above, so windows are
            // excluded; only plain string content that is not data-bound is translated.
            if (content != null
                && !(content is Window)
                && !BindingOperations.IsDataBound(content, ContentControl.ContentProperty))
            {
                string original = content.Content as string;
                if (original != null)
                {
                    string normalized = NormalizeOriginal(content, OriginalContentProperty, original);
                    content.Content = ApplyText(content, OriginalContentProperty, normalized);
                }
            }

            FrameworkElement element = value as FrameworkElement;
            if (element != null)
            {
                if (!BindingOperations.IsDataBound(element, FrameworkElement.ToolTipProperty))
                {
                    string tip = element.ToolTip as string;
                    if (tip != null)
                    {
                        string normalized = NormalizeOriginal(element, OriginalToolTipProperty, tip);
                        element.ToolTip = ApplyText(element, OriginalToolTipProperty, normalized);
                    }
                }

                // Only string hints are translated; a hint given as an element is reached through
                // the tree walk instead.
                object hintValue = HintAssist.GetHint(element);
                string hint = hintValue as string;
                if (!string.IsNullOrWhiteSpace(hint))
                {
                    string normalized = NormalizeOriginal(element, OriginalHintProperty, hint);
                    HintAssist.SetHint(element, ApplyText(element, OriginalHintProperty, normalized));
                }
            }

            HeaderedContentControl headered = value as HeaderedContentControl;
            if (headered != null)
            {
                string header = headered.Header as string;
                if (header != null)
                {
                    string normalized = NormalizeOriginal(headered, OriginalHeaderProperty, header);
                    headered.Header = ApplyText(headered, OriginalHeaderProperty, normalized);
                }
            }

            DataGrid grid = value as DataGrid;
            if (grid != null)
            {
                // Headers are handled through the Columns collection, with each column acting as
                // the owner of its stored original.
                foreach (DataGridColumn column in grid.Columns)
                {
                    string header = column.Header as string;
                    if (header != null)
                    {
                        string normalized = NormalizeOriginal(column, OriginalHeaderProperty, header);
                        column.Header = ApplyText(column, OriginalHeaderProperty, normalized);
                    }
                }
            }

            foreach (object child in LogicalTreeHelper.GetChildren(value))
            {
                DependencyObject dependency = child as DependencyObject;
                if (dependency != null)
                {
                    ApplyObject(dependency, visited);
                }
            }

            // Children are only counted for Visual objects; anything else in the logical tree is
            // treated as having no visual children.
            int visualCount = value is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetChildrenCount(value)
                : 0;
            for (int index = 0; index < visualCount; index++)
            {
                ApplyObject(System.Windows.Media.VisualTreeHelper.GetChild(value, index), visited);
            }
        }

        private string ApplyText(DependencyObject owner, DependencyProperty originalProperty, string original)
        {
            // Derives the displayed text from the Chinese original for the current language.
            return Current == UiLanguage.Uyghur ? Translate(original) : original;
        }

        private string TranslateAsUyghur(string chinese)
        {
            UiLanguage saved = Current;
            Current = UiLanguage.Uyghur;
            try
            {
                return Translate(chinese);
            }
            finally
            {
                Current = saved;
            }
        }

        /// <summary>
        /// Returns the Chinese original for an element and keeps the stored copy current. With no
        /// stored value, the current value is recovered and stored. A stored value that is itself a
        /// translation is mapped back. If the current value is non-empty and is neither the
        /// translation of the stored original nor recovers to it, other code has set new text since
        /// the last pass, and that text becomes the original. Example: stored "A" with translation
        /// "a"; current "a" keeps "A"; current "B" replaces it with "B".
        /// </summary>
        private string NormalizeOriginal(
            DependencyObject owner,
            DependencyProperty originalProperty,
            string currentValue)
        {
            string stored = owner.GetValue(originalProperty) as string;
            if (string.IsNullOrEmpty(stored))
            {
                stored = RecoverOriginal(currentValue);
                owner.SetValue(originalProperty, stored);
                return stored;
            }

            string recoveredStored = RecoverOriginal(stored);
            if (!string.Equals(recoveredStored, stored, StringComparison.Ordinal))
            {
                stored = recoveredStored;
                owner.SetValue(originalProperty, stored);
            }

            string recoveredCurrent = RecoverOriginal(currentValue);
            string translatedStored = Translate(stored);
            if (!string.IsNullOrEmpty(currentValue)
                && !string.Equals(currentValue, translatedStored, StringComparison.Ordinal)
                && !string.Equals(currentValue, TranslateAsUyghur(stored), StringComparison.Ordinal)
                && !string.Equals(recoveredCurrent, stored, StringComparison.Ordinal))
            {
                stored = recoveredCurrent;
                owner.SetValue(originalProperty, stored);
            }

            return stored;
        }

        private string RecoverOriginal(string value)
        {
            // Text with no reverse entry, Chinese included, maps to itself, and null becomes
            // empty.
            string current = value ?? string.Empty;
            string original;
            return _reverseTranslations.TryGetValue(current, out original) ? original : current;
        }

        private static string RecoverOriginalForCurrentApplication(string value)
        {
            App app = Application.Current as App;
            return app == null ? value ?? string.Empty : app.Localization.RecoverOriginal(value);
        }

        /// <summary>
        /// Skips blank pairs and pairs whose translation equals the key; when several Chinese keys
        /// share one translation, only the pair enumerated first is kept.
        /// </summary>
        private static Dictionary<string, string> BuildReverseTranslations(
            Dictionary<string, string> translations)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in translations)
            {
                if (string.IsNullOrWhiteSpace(pair.Key)
                    || string.IsNullOrWhiteSpace(pair.Value)
                    || string.Equals(pair.Key, pair.Value, StringComparison.Ordinal)
                    || result.ContainsKey(pair.Value))
                {
                    continue;
                }

                result[pair.Value] = pair.Key;
            }

            return result;
        }

        private void ApplyLanguageFont(TextBlock element)
        {
            if (element == null)
            {
                return;
            }

            // The element's font before any switch is captured once and reused on later passes; in
            // Chinese mode the font is left as it is when none was captured. A font that is only
            // inherited in Uyghur mode is the window's Uyghur font: it is neither captured nor
            // set, so the element follows its window back to Chinese.
            FontFamily original = element.GetValue(OriginalFontFamilyProperty) as FontFamily;
            if (original == null && Current == UiLanguage.Uyghur
                && DependencyPropertyHelper.GetValueSource(element, TextBlock.FontFamilyProperty).BaseValueSource == BaseValueSource.Inherited)
            {
                return;
            }
            if (original == null)
            {
                original = element.FontFamily;
                if (original != null)
                {
                    element.SetValue(OriginalFontFamilyProperty, original);
                }
            }

            if (Current == UiLanguage.Uyghur)
            {
                element.FontFamily = ResolveUyghurFont(original);
            }
            else if (original != null)
            {
                element.FontFamily = original;
            }
        }

        private void ApplyControlLanguageFont(Control element)
        {
            if (element == null)
            {
                return;
            }

            // In Uyghur mode a window's font, just set to the Uyghur font, and a font that is only
            // inherited from it are neither captured nor set, as for a TextBlock.
            FontFamily original = element.GetValue(OriginalFontFamilyProperty) as FontFamily;
            if (original == null && Current == UiLanguage.Uyghur
                && (element is Window || DependencyPropertyHelper.GetValueSource(element, Control.FontFamilyProperty).BaseValueSource == BaseValueSource.Inherited))
            {
                return;
            }
            if (original == null)
            {
                original = element.FontFamily;
                if (original != null)
                {
                    element.SetValue(OriginalFontFamilyProperty, original);
                }
            }

            if (Current == UiLanguage.Uyghur)
            {
                element.FontFamily = ResolveUyghurFont(original);
            }
            else if (original != null)
            {
                element.FontFamily = original;
            }
        }

        private FontFamily ActiveFontFamily()
        {
            // Uyghur mode uses the resolved Uyghur font; Chinese mode uses the application's
            // Pos.FontFamily resource, or a fixed family when that resource is missing or not a
            // FontFamily.
            if (Current == UiLanguage.Uyghur)
            {
                return ResolveUyghurFont(null);
            }

            FontFamily fontFamily = Application.Current == null
                ? new FontFamily("Microsoft YaHei UI")
                : Application.Current.TryFindResource("Pos.FontFamily") as FontFamily;
            return fontFamily ?? new FontFamily("Microsoft YaHei UI");
        }

        private void UpdateActiveFontResource()
        {
            if (Application.Current == null || Application.Current.Resources == null)
            {
                return;
            }

            // Elements that look up this key get the font for the current language.
            Application.Current.Resources["Pos.ActiveUiFont"] = ActiveFontFamily();
        }

        private static FontFamily ResolveUyghurFont(FontFamily original)
        {
            // A configured Uyghur font is used only when its Source contains the marker text;
            // otherwise the fixed family below is returned.
            FontFamily configured = Application.Current == null ? null : Application.Current.TryFindResource("Pos.UyghurFontFamily") as FontFamily;
            if (configured != null
                && !string.IsNullOrWhiteSpace(configured.Source)
                && configured.Source.IndexOf("ALKATIP", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return configured;
            }

            return new FontFamily("ALKATIP Esliye");
        }

        /// <summary>
        /// The legacy resource holds parallel "zh" and "ug" objects with the same keys; each key
        /// that has a non-null Uyghur value yields a Chinese-to-Uyghur pair. The second resource
        /// maps Chinese text directly and is applied last, so its entries take precedence.
        /// </summary>
        private static Dictionary<string, string> LoadTranslations()
        {
            Assembly assembly = typeof(UiLocalizationService).Assembly;
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            JObject legacy = ReadResource(assembly, "DraviDex.Desktop.Localization.legacy-pos-i18n.json");
            if (legacy != null)
            {
                JObject chinese = legacy["zh"] as JObject;
                JObject uyghur = legacy["ug"] as JObject;
                if (chinese != null && uyghur != null)
                {
                    foreach (JProperty property in chinese.Properties())
                    {
                        JToken translated = uyghur[property.Name];
                        if (translated != null && translated.Type != JTokenType.Null)
                        {
                            result[property.Value.ToString()] = translated.ToString();
                        }
                    }
                }
            }

            JObject exact = ReadResource(assembly, "DraviDex.Desktop.Localization.zh-ug.json");
            if (exact != null)
            {
                foreach (JProperty property in exact.Properties())
                {
                    result[property.Name] = property.Value.ToString();
                }
            }

            return result;
        }

        private static List<TemplateTranslation> LoadTemplates()
        {
            // Templates come from the same resource as the direct pairs; entries without a valid
            // placeholder are skipped.
            JObject exact = ReadResource(typeof(UiLocalizationService).Assembly, "DraviDex.Desktop.Localization.zh-ug.json");
            List<TemplateTranslation> templates = new List<TemplateTranslation>();
            if (exact == null)
            {
                return templates;
            }

            foreach (JProperty property in exact.Properties())
            {
                TemplateTranslation template = TemplateTranslation.TryCreate(property.Name, property.Value.ToString());
                if (template != null)
                {
                    templates.Add(template);
                }
            }

            // Sorting by source length, longest first, tries more specific patterns before shorter
            // ones that could also match, so a source of length 12 is tried before one of length
            // 6.
            templates.Sort(delegate(TemplateTranslation left, TemplateTranslation right)
            {
                return right.SourceLength.CompareTo(left.SourceLength);
            });
            return templates;
        }

        private static JObject ReadResource(Assembly assembly, string resourceName)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                // A missing resource yields null and contributes nothing; malformed JSON makes
                // JObject.Parse throw, and that exception leaves the constructor.
                if (stream == null)
                {
                    return null;
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    return JObject.Parse(reader.ReadToEnd());
                }
            }
        }

        private sealed class TemplateTranslation
        {
            /// <summary>
            /// Placeholders are names beginning with a letter, or digits optionally followed by
            /// ":localize"; the name form may include a colon, so "{x:localize}" is captured as
            /// "x:localize".
            /// </summary>
            private static readonly Regex PlaceholderPattern = new Regex(@"\{(?<name>[A-Za-z][A-Za-z0-9_.:-]*|[0-9]+(?::localize)?)\}", RegexOptions.CultureInvariant);
            private readonly Dictionary<string, Replacement> _replacements;

            private TemplateTranslation(
                string translation,
                Regex pattern,
                int sourceLength,
                Dictionary<string, Replacement> replacements)
            {
                Translation = translation;
                Pattern = pattern;
                SourceLength = sourceLength;
                _replacements = replacements;
            }

            public Regex Pattern { get; private set; }

            public int SourceLength { get; private set; }

            private string Translation { get; set; }

            public static TemplateTranslation TryCreate(string source, string translation)
            {
                if (string.IsNullOrWhiteSpace(source)
                    || string.IsNullOrWhiteSpace(translation)
                    || source.IndexOf('{') < 0)
                {
                    return null;
                }

                MatchCollection sourceMatches = PlaceholderPattern.Matches(source);
                if (sourceMatches.Count == 0)
                {
                    return null;
                }

                // Each source placeholder becomes a lazy group p0, p1 and so on between escaped
                // literal text, anchored to the whole string: "A{x}B{y}" becomes
                // \AA(?<p0>.+?)B(?<p1>.+?)\z. A name that appears twice rejects the template.
                Dictionary<string, Replacement> replacements = new Dictionary<string, Replacement>(StringComparer.Ordinal);
                string pattern = "\\A";
                int cursor = 0;
                int number = 0;
                foreach (Match match in sourceMatches)
                {
                    string name = match.Groups["name"].Value;
                    if (replacements.ContainsKey(name))
                    {
                        return null;
                    }

                    pattern += Regex.Escape(source.Substring(cursor, match.Index - cursor));
                    string group = "p" + number.ToString();
                    pattern += "(?<" + group + ">.+?)";
                    replacements[name] = new Replacement(name, group);
                    cursor = match.Index + match.Length;
                    number++;
                }

                pattern += Regex.Escape(source.Substring(cursor)) + "\\z";
                // Every placeholder in the translation must name one from the source, optionally
                // with ":localize", or the template is rejected; the suffix sets the flag for that
                // name.
                foreach (Match match in PlaceholderPattern.Matches(translation))
                {
                    string rawName = match.Groups["name"].Value;
                    string name = rawName.EndsWith(":localize", StringComparison.Ordinal)
                        ? rawName.Substring(0, rawName.Length - ":localize".Length)
                        : rawName;
                    Replacement replacement;
                    if (!replacements.TryGetValue(name, out replacement))
                    {
                        return null;
                    }

                    replacement.Localize = replacement.Localize ||
                        rawName.EndsWith(":localize", StringComparison.Ordinal);
                }

                return new TemplateTranslation(
                    translation,
                    new Regex(pattern, RegexOptions.CultureInvariant),
                    source.Length,
                    replacements);
            }

            /// <summary>
            /// Both the plain and the ":localize" form of each name are replaced by the captured
            /// text, which is first translated when the name was flagged anywhere in the
            /// translation.
            /// </summary>
            public string Render(Match match, Func<string, string> localize)
            {
                string result = Translation;
                foreach (Replacement replacement in _replacements.Values)
                {
                    string value = match.Groups[replacement.GroupName].Value;
                    if (replacement.Localize)
                    {
                        value = localize(value);
                    }

                    result = result.Replace("{" + replacement.Name + "}", value);
                    result = result.Replace("{" + replacement.Name + ":localize}", value);
                }

                return result;
            }

            private sealed class Replacement
            {
                public Replacement(string name, string groupName)
                {
                    Name = name;
                    GroupName = groupName;
                }

                public string Name { get; private set; }

                public string GroupName { get; private set; }

                public bool Localize { get; set; }
            }
        }
    }
}
