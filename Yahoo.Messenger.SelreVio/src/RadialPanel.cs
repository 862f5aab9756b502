/*
 * Lays out the items of a ListBox on a circle and turns the whole panel so the selected item comes
 * to the top. Measure treats the summed child widths as the circumference to get a radius. Arrange
 * places each child at top centre and rotates it about the panel centre by an equal share of 360
 * degrees. On Loaded the panel finds its owning ListBox and hooks SelectionChanged. That handler
 * reads the angle Arrange gave the selected item and animates the panel's own RotateTransform to
 * its negative; Unloaded removes the hook.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
namespace Yahoo.Messenger.SelreVio
{
    /// <summary>
    /// Assigned to the ItemsPanel property of a ListBox
    /// This panel will arrange the children of the ListBox in a circle pattern
    /// </summary>
    public class RadialPanel : Panel
    {
        /// <summary>
        /// Set only while the panel is loaded inside a ListBox; the other fields carry sizes from
        /// Measure to Arrange.
        /// </summary>
        ListBox _listBoxParent;
        double _maxChildHeight;
        double _perimeter;
        double _radius;
        double _idealradius;
        double _adjustFactor = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        public RadialPanel()
        {
            Loaded += RadialPanel_Loaded;
            Unloaded += RadialPanel_Unloaded;
        }

        void RadialPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // GetItemsOwner gives null unless the panel is an items host; then no rotation is set
            // up and selection changes do nothing.
            _listBoxParent = ItemsControl.GetItemsOwner(this) as ListBox;
            if (_listBoxParent != null)
            {
                _listBoxParent.SelectionChanged += _listBoxParent_SelectionChanged;
                // Centre origin so the panel spins around its middle, which is also the centre of
                // the circle.
                RenderTransformOrigin = new Point(0.5, 0.5);
 
                RenderTransform = new RotateTransform(0);
            }
        }

        void RadialPanel_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_listBoxParent != null)
            {
                _listBoxParent.SelectionChanged -= _listBoxParent_SelectionChanged;
                _listBoxParent = null;
            }
        }

        void _listBoxParent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UIElement element = (_listBoxParent.ItemContainerGenerator.ContainerFromItem(_listBoxParent.SelectedItem) as UIElement);    
            if (element != null)
            {

                // Relies on Arrange having given each container a TransformGroup whose first child
                // is its placement rotation.
                RotateTransform rotate = (element.RenderTransform as TransformGroup).Children[0] as RotateTransform;
                if (rotate != null)
                {
                    // Animating to minus the item's angle brings that item back to the top. For
                    // example, with four items the third sits at 180 degrees, so the panel turns
                    // to -180 over 0.3 s. HoldEnd keeps that final angle after the animation ends.
                    DoubleAnimation anim = new DoubleAnimation(
                        -rotate.Angle,
                        new Duration(TimeSpan.FromSeconds(.3)),
                        FillBehavior.HoldEnd);
                    (this.RenderTransform as RotateTransform).BeginAnimation(RotateTransform.AngleProperty, anim);
                }
            }
        }
        protected override Size MeasureOverride(Size availableSize)
        {
            _perimeter = 0;
            _maxChildHeight = 0.0;
            // measure the children so we know how big they want to be
            foreach (UIElement child in this.Children)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                _perimeter += child.DesiredSize.Width;
                _maxChildHeight = Math.Max(_maxChildHeight, child.DesiredSize.Height);
            }
            // For three or more children, except exactly four, the radius is padded by 10. Arrange
            // subtracts the padding again, so it only enlarges the desired size. Example: three
            // children 100 wide and 20 high give perimeter 300, ideal radius 300/2π + 10 ≈ 57.75,
            // and a size of about 155.5 square.
            if (Children.Count > 2 && Children.Count != 4)
            {
                _adjustFactor = 10;
            }
            //calculate the ideal radius as the perimeter / 2 pi
            _idealradius = _perimeter / (Math.PI * 2.0) + _adjustFactor;

            //use the ideal radius to calculate the size of this panel
            double length = 2f * (_idealradius + _maxChildHeight);
            return new Size(length, length);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double left = 0.0;
            double top = 0.0;
            double cumulativeAngle = 0.0;
            double centerX = 0.0;
            double centerY = 0.0;
            double angle = 0;


            // Removes the padding, so children sit on a circle of circumference equal to their
            // summed widths.
            _radius = _idealradius - _adjustFactor;

            centerX = finalSize.Width / 2.0;
            centerY = finalSize.Height / 2.0;

            if (Children.Count != 0)
            {
                // Example: five children are placed 72 degrees apart; with none, the angle stays 0
                // and the loop below does not run.
                angle = 360.0 / Children.Count;
            }

            foreach (UIElement child in Children)
            {
                //place the child at the top center, then we'll rotate it into position
                left = centerX - child.DesiredSize.Width / 2f;
                // The child's bottom edge sits one radius above the centre, so its width lies
                // along the top of the circle.
                top = centerY - _radius - child.DesiredSize.Height;
                TransformGroup rotateTransformGroup = new TransformGroup();
                // The rotation centre is given in child coordinates: half its width across and its
                // height plus the radius down, which is the panel centre. Rotating by the
                // cumulative angle therefore swings the child clockwise around the circle.
                rotateTransformGroup.Children.Add(new RotateTransform(cumulativeAngle, child.DesiredSize.Width / 2.0, (child.DesiredSize.Height + _radius)));
                child.RenderTransform = rotateTransformGroup;
                child.Arrange(new Rect(new Point(left, top), new Size(child.DesiredSize.Width, child.DesiredSize.Height)));
                cumulativeAngle += angle;
            }
            return finalSize;
        }
    }
}
