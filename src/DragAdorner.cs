/*
 * Draws a semi-transparent copy of some content on an element's adorner layer and shifts it by an
 * offset the caller updates, for use as a drag image. It adds itself to the layer on construction
 * and stays there until Detach is called.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace home_file_manager {

    public class DragAdorner : Adorner {
        private readonly ContentPresenter _contentPresenter;
        private readonly AdornerLayer _adornerLayer;

        private Point _position;

        public DragAdorner(UIElement adornedElement, object content, DataTemplate contentTemplate) : base(adornedElement) {
            _contentPresenter = new ContentPresenter() { Content = content, ContentTemplate = contentTemplate, Opacity = 0.75 };
            // The adorned element must have an adorner layer above it; construction relies on one
            // being found.
            _adornerLayer = AdornerLayer.GetAdornerLayer(adornedElement);
            _adornerLayer.Add(this);
        }

        public void UpdatePosition(Point position) {
            _position = position;
            // Updating the layer makes it request GetDesiredTransform again, which applies the new
            // offset.
            _adornerLayer.Update(AdornedElement);
        }

        protected override int VisualChildrenCount {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index) {
            return _contentPresenter;
        }

        protected override Size MeasureOverride(Size constraint) {
            _contentPresenter.Measure(constraint);
            return _contentPresenter.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize) {
            _contentPresenter.Arrange(new Rect(finalSize));
            return finalSize;
        }

        /// <summary>
        /// Appends the offset after the base transform, so the content is shifted by _position in
        /// the adorned element's coordinates.
        /// </summary>
        public override GeneralTransform GetDesiredTransform(GeneralTransform transform) {
            return new GeneralTransformGroup() {
                Children = {
                    base.GetDesiredTransform(transform),
                    new TranslateTransform(_position.X, _position.Y)
                }
            };
        }

        public object GetContent() {
            return _contentPresenter.Content;
        }

        public void Detach() {
            _adornerLayer.Remove(this);
        }
    }
}
