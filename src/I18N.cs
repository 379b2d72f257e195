using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;

namespace CommunicationsClients
{
    /// <summary>
    /// A XAML markup extension that supplies localized text. Every bound target is remembered so
    /// that a language change can refresh all of them at once.
    /// </summary>
    public class I18N : MarkupExtension
    {
        private struct Subscription
        {
            public I18N Instance;
            public IServiceProvider Provider;
            public DependencyObject DependencyObject;
            public DependencyProperty DependencyProperty;
        }
        /// <summary>
        /// Static and shared by all instances. Every access is guarded by locking this list.
        /// </summary>
        private static List<Subscription> targets = null;
        private static Language.LanguageProvider languageProvider = null;
        static I18N()
        {
            targets = new List<Subscription>();
        }

        /// <summary>
        /// Diretly indexable phrase
        /// </summary>
        public Language.Phrases Phrase { get; set; }

        /// <summary>
        /// Optional string to add in front of retreived phrase
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// Optional string to add after retreived phrase
        /// </summary>
        public string Suffix { get; set; }
        
        /// <summary>
        /// The language provider used to localize the system.
        /// In order to update the whole UI at once, change the language, localizations will occur automatically
        /// </summary>
        internal static Language.LanguageProvider LanguageProvider
        {
            get { return languageProvider; }
            // The handler is moved from the old provider to the new one, so only the current
            // provider raises updates. Assigning a provider refreshes every existing target
            // immediately.
            set 
            {
                if (languageProvider != null)
                {
                    // remove event handler
                    languageProvider.LanguageChanged -= HandleLanguageChanged;
                }

                languageProvider = value;

                if (languageProvider != null)
                {
                    // add event handler
                    languageProvider.LanguageChanged += HandleLanguageChanged;
                }

                Update();
            }
        }

        private static void HandleLanguageChanged(object sender, EventArgs e)
        {
            Update();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            lock (targets)
            {
                var target = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
                // when used in data, the "Target" is now a _FreezableChangeContextMarkerObj, which will not support casting to IProvideAttributeTargets
                DependencyObject targetControl = target.TargetObject as DependencyObject;
                if (targetControl == null)
                    return this;        // apparently we are running inside a designer (the target framework element doesn't exist, since it creates one for us)

                // This cast assumes the target property is a DependencyProperty.
                DependencyProperty targetProperty = (DependencyProperty)target.TargetProperty;
                var subscription = new Subscription() { Instance = this, Provider = serviceProvider, DependencyObject = targetControl, DependencyProperty = targetProperty };
                targets.Add(subscription);

                // if its an framework element, make sure we clean up after it..
                var fe = targetControl as FrameworkElement;
                // Only FrameworkElements are unsubscribed on Unloaded, and subscribed again with
                // the current text when loaded again. Other targets stay in the list for the life
                // of the process.
                if (fe != null)
                {
                    fe.Unloaded += HandleFrameworkElementUnloaded;
                    fe.Loaded += (sender, e) =>
                    {
                        lock (targets)
                        {
                            if (targets.Contains(subscription))
                                return;
                            targets.Add(subscription);
                        }
                        targetControl.SetValue(targetProperty, GetValueInternal());
                    };
                }
            }

            return GetValueInternal();
        }

        // Retrieves the value from the language provider
        private string GetValueInternal()
        {
            // Without a provider, the enum name is shown so the UI still renders. Prefix and
            // Suffix are not applied in that case.
            if (languageProvider == null)
                return // no langauge provider, return name of phrase
                    Phrase.ToString();

            string value = languageProvider.Get(Phrase);
            return Prefix + value + Suffix;
        }

        // Removes the idle ContentControl from the target list
        private static void HandleFrameworkElementUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                lock (targets)
                {
                    // Only the first subscription for the sender is removed. An element with
                    // several localized properties keeps the rest.
                    var removal = targets.FirstOrDefault(x => x.DependencyObject == sender);
                    if (removal.DependencyObject != null)
                        targets.Remove(removal);
                }
            }
            catch { }
        }

        /// <summary>
        /// Updates all I18ored targets with potentially new language text
        /// </summary>
        private static void Update()
        {
            lock (targets)
            {
                foreach (Subscription target in targets)
                {
                    try
                    {
                        // Each set is posted to the target's own dispatcher, because Update may
                        // run on a thread other than the UI thread.
                        target.DependencyObject.Dispatcher.SafeBeginInvoke(new Action(() => target.DependencyObject.SetValue(target.DependencyProperty, target.Instance.GetValueInternal())));
                    }
                    catch { }
                }
            }
        }
    }
}
