/*
 * A Xamarin.Forms card for a tip, with a header, a short text, a full text that can be shown or
 * hidden, and a star that marks the tip as a favourite. The constructor exposes the XAML labels
 * through public fields and wires both star images to one toggle, which flips IsFavourite and
 * swaps the visible star. SetIsFavourite sets the flag from outside and updates the stars the same
 * way, while OnFrameTapped shows or hides the full text.
 */
using System;

using Xamarin.Forms;

namespace JALTERO.UiControls
{
    public partial class TipsItemUi : ContentView
    {
        public Label Header;
        public Label ShortText;
        public Label FullText;

        /// <summary>
        /// Assigning this public field directly leaves the star images unchanged, so set it through
        /// SetIsFavourite to keep the display in step.
        /// </summary>
        public bool IsFavourite;
        /// <summary>
        /// Starts false, so the first frame tap makes FullTextLabel visible and the second hides
        /// it.
        /// </summary>
        bool IsExpanded;

        public TipsItemUi()
        {

            InitializeComponent();

            SizeChanged += OnContentViewSizeChanged;

            //  Assign child controls
            Header = HeaderLabel;
            ShortText = ShortTextLabel;
            FullText = FullTextLabel;

            //  Set default values for properties
            IsFavourite = false;

            //  Setup event handlers
            AddImageTapGestureRecognizer(TipsItemStarEmpty);
            // Each star gets its own recognizer, but both flip the same flag, so whichever star is
            // showing acts as the toggle.
            AddImageTapGestureRecognizer(TipsItemStarFilled);
        }

        //Manage interaction with controls
        void AddImageTapGestureRecognizer(Image image)
        {
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                IsFavourite = !IsFavourite;
                if (IsFavourite) {
                    TipsItemStarEmpty.IsVisible = false;
                    TipsItemStarFilled.IsVisible = true;
                }
                else {
                    TipsItemStarEmpty.IsVisible = true;
                    TipsItemStarFilled.IsVisible = false;
                }
            };
            image.GestureRecognizers.Add(tapGestureRecognizer);
        }

        public void SetIsFavourite (bool _IsFavourite) {
            IsFavourite = _IsFavourite;
             if (IsFavourite) {
                    TipsItemStarEmpty.IsVisible = false;
                    TipsItemStarFilled.IsVisible = true;
                }
                else {
                    TipsItemStarEmpty.IsVisible = true;
                    TipsItemStarFilled.IsVisible = false;
                }
        }

        void OnContentViewSizeChanged(object sender, EventArgs args)
        {
        }

        void OnFrameTapped(object sender, EventArgs args)
        {
            IsExpanded = !IsExpanded;
            if (IsExpanded) {
                    FullTextLabel.IsVisible = true;
                }
                else {
                    FullTextLabel.IsVisible = false;
                }
        }
    }
}
