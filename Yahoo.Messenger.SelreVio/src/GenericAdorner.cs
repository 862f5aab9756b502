/*
 * Shows an arbitrary element over another element through WPF's adorner layer, either by building
 * the adorner directly or by setting the AdornerUI attached property. The attached-property path
 * keeps one adorner per element in a static dictionary and creates it the first time the property
 * is set. It then adds the adorner to the layer on the element's Loaded event, or at once when the
 * element is already loaded, because the layer can only be found on a loaded element. After
 * loading, the adorner copies the element's actual size on each resize, collapses when the element
 * hides, and leaves the dictionary when the element unloads; a loaded-again element gets a fresh
 * one. The adorner has at most one visual child, the hosted element, which is measured and
 * arranged to fill it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;

namespace Yahoo.Messenger.SelreVio
{
    public class GenericAdorner : Adorner
    {
        /// <summary>
        /// Creates an adorner to be applied to the AdornedElement
        /// </summary>
        public GenericAdorner(UIElement adornedElement, UIElement showElement)
            : base(adornedElement)
        {
            // Goes through the Child setter so the element is registered as a visual child.
            this.Child = showElement;
        }

        /// <summary>
        /// Creates an adorner to be applied to the AdornedElement
        /// </summary>
        public GenericAdorner(UIElement adornedElement)
            : base(adornedElement)
        { }

        /// <summary>
        /// static dictionary to hold adorners within the app
        /// </summary>
        private static Dictionary<DependencyObject, GenericAdorner> _currentAdorners = null;

        /// <summary>
        /// Gets the instance of adorner for the specified UI element
        /// </summary>
        public static GenericAdorner GetAdorner(UIElement uie)
        {
            // Only adorners created through the AdornerUI property are found here; ones built
            // directly with the constructors are never stored.
            if (_currentAdorners != null && _currentAdorners.ContainsKey(uie))
                return _currentAdorners[uie];
            return null;
        }


        #region Adorner Property

        public static readonly DependencyProperty AdornerUIProperty =
            DependencyProperty.RegisterAttached("AdornerUI", typeof(UIElement), typeof(GenericAdorner),
            new UIPropertyMetadata(null, delegate(DependencyObject obj, DependencyPropertyChangedEventArgs args)
            {
                // Returns null for targets that are not FrameworkElements; the property value is
                // still stored, but nothing is shown.
                GenericAdorner adorner = FindOrCreateAdorner(obj);
                if (adorner != null)
                {
                    adorner.Child = (UIElement)args.NewValue;
                }
            }));

        public static UIElement GetAdornerUI(DependencyObject obj)
        {
            return (UIElement)obj.GetValue(AdornerUIProperty);
        }

        public static void SetAdornerUI(DependencyObject obj, UIElement value)
        {
            obj.SetValue(AdornerUIProperty, value);
        }

        #endregion



        #region Child Property

        private UIElement m_Child;

        public UIElement Child
        {
            get { return m_Child; }
            set
            {
                // The previous element leaves the visual tree before the new one is added, because
                // a WPF element can have only one visual parent.
                if (m_Child != null)
                {
                    RemoveVisualChild(m_Child);
                }
                m_Child = value;
                if (m_Child != null)
                {
                    AddVisualChild(value);
                }

                // Asks the adorner layer to re-render; this does nothing until the adorner has
                // been added to a layer.
                Update();
            }
        }

        #endregion


        #region Methods and Overrides

        protected override Size MeasureOverride(Size constraint)
        {
            if (Child != null)
            {
                Child.Measure(constraint);
                return Child.DesiredSize;
            }
            return Size.Empty;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Child != null)
            {
                // The child fills the whole arranged area, which the SizeChanged handler keeps
                // equal to the adorned element's actual size.
                Child.Arrange(new Rect(finalSize));
            }
            return finalSize;
        }

        protected override Visual GetVisualChild(int index)
        {
            return Child;
        }

        protected override int VisualChildrenCount
        {
            get
            {
                // Reports one child when there is one; GetVisualChild returns Child for any index.
                return Child != null ? 1 : 0;
            }
        }

        public void Update()
        {
            // Parent becomes the AdornerLayer only after AdornedElement_Loaded adds the adorner to
            // it.
            AdornerLayer parent = this.Parent as AdornerLayer;
            if (parent != null)
                parent.Update(this.AdornedElement);
        }

        private static GenericAdorner FindOrCreateAdorner(DependencyObject obj)
        {
            if (!(obj is FrameworkElement))
                return null;

            if (_currentAdorners == null)
                _currentAdorners = new Dictionary<DependencyObject, GenericAdorner>();

            // Setting AdornerUI again on the same element reuses its adorner, so Loaded is
            // not subscribed twice.
            if (_currentAdorners.ContainsKey(obj))
                return _currentAdorners[obj];

            FrameworkElement fe = (FrameworkElement)obj;
            GenericAdorner adorner = new GenericAdorner(fe);
            // we focus on the Loaded event because only then can we actually
            // retrieve the adorner layer on the element. An unloaded element still has this
            // handler from its unload, so it is taken off first.
            fe.Loaded -= new RoutedEventHandler(AdornedElement_Loaded);
            fe.Loaded += new RoutedEventHandler(AdornedElement_Loaded);

            // Stored before Loaded fires so the Loaded handler can look the adorner up by its
            // element.
            _currentAdorners[obj] = adorner;
            // An element that is already loaded gets no Loaded event until it is loaded again.
            if (fe.IsLoaded)
                AdornedElement_Loaded(fe, null);
            return adorner;
        }

        private static void AdornedElement_Loaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            // Detach event now that we've seen the user's control.
            fe.Loaded -= AdornedElement_Loaded;

            // These handlers look the adorner up in the dictionary, so they are attached only once
            // the element is loaded and registered.
            fe.SizeChanged += new SizeChangedEventHandler(AdornedElement_SizeChanged);
            fe.IsVisibleChanged += new DependencyPropertyChangedEventHandler(AdornedElement_IsVisibleChanged);
            fe.Unloaded += new RoutedEventHandler(AdornedElement_Unloaded);

            GenericAdorner adorner;
            // An element loaded again after an unload gets a fresh adorner for its AdornerUI.
            if (!_currentAdorners.TryGetValue(fe, out adorner))
                _currentAdorners[fe] = adorner = new GenericAdorner(fe, GetAdornerUI(fe));
            // Finds the nearest adorner layer above the element in the visual tree.
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(fe);
            layer.Add(adorner);
        }

        private static void AdornedElement_Unloaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            // Once the entry is removed, a later AdornerUI change on this element creates a fresh
            // adorner and waits for Loaded again; so does loading the element again, which is why
            // the old adorner lets go of the hosted element.
            _currentAdorners[fe].Child = null;
            _currentAdorners.Remove(fe);

            fe.SizeChanged -= new SizeChangedEventHandler(AdornedElement_SizeChanged);
            fe.IsVisibleChanged -= new DependencyPropertyChangedEventHandler(AdornedElement_IsVisibleChanged);
            fe.Unloaded -= new RoutedEventHandler(AdornedElement_Unloaded);
            fe.Loaded += new RoutedEventHandler(AdornedElement_Loaded);
        }

        private static void AdornedElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            // Sizing the adorner to the element's actual size makes the hosted element cover the
            // element exactly.
            _currentAdorners[fe].Width = fe.ActualWidth;
            _currentAdorners[fe].Height = fe.ActualHeight;
        }

        private static void AdornedElement_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = sender as UIElement;

            // The handler is attached only while the element is registered, so this normally
            // returns the existing adorner.
            GenericAdorner adorner = FindOrCreateAdorner(element);
            if (adorner == null)
                return;

            if ((bool)e.NewValue == true)
            {
                adorner.Visibility = Visibility.Visible;
                // Re-renders the adorner so it matches the element's current layout when it is
                // shown again.
                adorner.Update();
            }
            else
            {
                adorner.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

    }
}
