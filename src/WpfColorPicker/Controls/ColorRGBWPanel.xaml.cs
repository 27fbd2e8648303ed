/*
 * Edits a colour through linked RGB sliders, hue/saturation/light sliders, a white-level slider, a
 * drawn hue bar and a clickable saturation-by-light square redrawn for the current hue. UpdateView
 * keeps the two slider groups in step: RGB handlers call it to derive mHSB and the HSL sliders,
 * while hue, saturation, light and mouse handlers call it to derive the RGB sliders. It then
 * raises ValueChanged with the colour read back from the RGB sliders. Every slider handler does
 * nothing while the control is not visible. The mouse handlers are attached only between Loaded
 * and Unloaded.
 */
namespace WpfColorPicker.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using Base;
    using static Base.ColorSpaces;


    public partial class ColorRGBWPanel : UserControl, IColorEditor
    {
        /// <summary>
        /// Raised from UpdateView with the current RGB colour, and from the white slider handler
        /// with Colors.Transparent instead.
        /// </summary>
        public event EventHandler<Color> ValueChanged;

        #region Initialization
        /// <summary>
        /// Slider events raised while the XAML loads are ignored because the control is not yet
        /// visible; Loaded later copies these starting values onto the HSL sliders.
        /// </summary>
        public ColorRGBWPanel()
        {
            mHSB.H = 0.0f;
            mHSB.S = 1.0f;
            mHSB.B = 1.0f;
            mHSB.W = 0;

            InitializeComponent();

            Loaded += ColorRGBWPanel_Loaded;
            Unloaded += ColorRGBWPanel_Unloaded;
            SizeChanged += ColorRGBWPanel_SizeChanged;
        }
        #endregion

        #region Public Properties
        public bool IsWhiteEnabled { get; set; }

        /// <summary>
        /// Backed by the red, green and blue sliders (0..255); setting it recomputes the HSB state
        /// and raises ValueChanged.
        /// </summary>
        public Color RGB
        {
            get { return getSelectedColor(); }
            set { setSelectedColor(value); }
        }

        /// <summary>
        /// The alpha of an incoming value is forced to 0xFF. White is assigned before the colour so
        /// that UpdateView folds the new level into mHSB through ColorToHSB.
        /// </summary>
        public RGBW RGBW
        {
            get
            {
                var rgb = RGB;
                return new RGBW { R = rgb.R, G = rgb.G, B = rgb.B, W = White };
            }
            set
            {
                Color c = Color.FromArgb(0xFF, value.R, value.G, value.B);
                White = value.W;
                setSelectedColor(c);
            }
        }

        /// <summary>
        /// H, S and B are 0..1 fractions scaled to the sliders, so H 0.5 gives hue 180. The closing
        /// UpdateView(false, false) recomputes RGB and replaces H, S and B with the rounded slider
        /// values divided back, so precision ends at whole degrees and percent.
        /// </summary>
        public HSB HSB
        {
            get
            {
                mHSB.W = White;
                return mHSB;
            }
            set
            {
                mHSB = value;

                sliderHue.Value = Math.Round(mHSB.H * 360.0);
                sliderSat.Value = Math.Round(mHSB.S * 100.0);
                sliderLight.Value = Math.Round(mHSB.B * 100.0);
                sliderWhite.Value = mHSB.W;

                UpdateView(false, false);
            }
        }

        /// <summary>
        /// Assigning a different value moves the white slider, whose handler raises ValueChanged
        /// when visible.
        /// </summary>
        public byte White
        {
            get { return mHSB.W; }
            set
            {
                if (value != mHSB.W)
                {
                    mHSB.W = value;
                    sliderWhite.Value = value;
                }
            }
        }
        #endregion

        public Base.Panel PanelType
        {
            get { return Base.Panel.ColorRGBWPanel; }
        }

        #region Private Event Handlers
        void SaturLight_MouseUp(object sender, MouseButtonEventArgs e)
        {
            mMouseTracking = false;
            imgSaturLight.ReleaseMouseCapture();
        }

        void SaturLight_MouseMove(object sender, MouseEventArgs e)
        {
            if (mMouseTracking)
            {
                SelectNewColor(e.GetPosition(imgSaturLight));
            }
        }

        /// <summary>
        /// Tracking stays on until MouseUp. Capturing the mouse lets positions beyond the image
        /// edge arrive, and SelectNewColor clamps them into the square.
        /// </summary>
        void SaturLight_MouseDown(object sender, MouseButtonEventArgs e)
        {
            mMouseTracking = true;
            imgSaturLight.CaptureMouse();
            SelectNewColor(e.GetPosition(imgSaturLight));
        }

        /// <summary>
        /// Mouse handlers are attached here and detached in Unloaded, so repeated load cycles keep
        /// one subscription each.
        /// </summary>
        void ColorRGBWPanel_Loaded(object sender, RoutedEventArgs e)
        {
            sliderHue.Value = Math.Round(mHSB.H * 360.0);
            sliderSat.Value = Math.Round(mHSB.S * 100.0);
            sliderLight.Value = Math.Round(mHSB.B * 100.0);

            // Subscribe to events
            brdSaturLight.MouseDown += SaturLight_MouseDown;
            brdSaturLight.MouseMove += SaturLight_MouseMove;
            brdSaturLight.MouseUp += SaturLight_MouseUp;
        }

        void ColorRGBWPanel_Unloaded(object sender, RoutedEventArgs e)
        {
            brdSaturLight.MouseDown -= SaturLight_MouseDown;
            brdSaturLight.MouseMove -= SaturLight_MouseMove;
            brdSaturLight.MouseUp -= SaturLight_MouseUp;
        }

        /// <summary>
        /// Both bitmaps are sized from the current layout, so a resize redraws them and reallocates
        /// any whose pixel size no longer matches.
        /// </summary>
        void ColorRGBWPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawHorizontalHueBar();
            RedrawSaturLight(sliderHue.Value);
        }

        void val_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
        }

        void val_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        }

        /// <summary>
        /// The square and mark are redrawn before UpdateView. This happens even when the hue slider
        /// is moved from inside UpdateView, where the nested UpdateView call does nothing.
        /// </summary>
        void sliderHue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsVisible)
            {
                RedrawSaturLight(e.NewValue);
                SetMarkColor((int)e.NewValue);
                UpdateView(false);
            }
        }

        void sliderSat_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsVisible)
            {
                SetColorMark((int)sliderHue.Value, (int)e.NewValue, (int)sliderLight.Value);
                UpdateView(false);
            }
        }

        void sliderLight_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsVisible)
            {
                SetColorMark((int)sliderHue.Value, (int)sliderSat.Value, (int)e.NewValue);
                UpdateView(false);
            }
        }

        /// <summary>
        /// UpdateView(true) derives mHSB and the hue, saturation and light sliders from the RGB
        /// sliders.
        /// </summary>
        void sliderBlue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsVisible)
                UpdateView(true);
        }

        void sliderGreen_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsVisible)
                UpdateView(true);
        }

        void sliderRed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsVisible)
                UpdateView(true);
        }

        /// <summary>
        /// White is not part of the RGB/HSB synchronisation, so this raises ValueChanged directly.
        /// </summary>
        void sliderWhite_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsVisible)
            {
                White = (byte)sliderWhite.Value;
                ValueChanged?.Invoke(this, Colors.Transparent);
            }
        }
        #endregion

        private void SetMarkColor(int theHue)
        {
            colorMark.Stroke = new SolidColorBrush(ColorSpaces.ContrastColor(theHue));
        }

        /// <summary>
        /// Each column i gets hue floor(i * 360 / width), so a 180-pixel bar steps 0, 2, 4 … 358.
        /// Only the first row is computed; because colour depends on x alone, that row's full
        /// stride is copied into every other row.
        /// </summary>
        private unsafe void DrawHorizontalHueBar()
        {
            int width = (int)(imgBorder.ActualWidth - 2);
            int height = (int)(imgBorder.ActualHeight - 2);

            double rateX = 360.0 / width;

            var bitmap = imgGradient.Source as WriteableBitmap;
            if (bitmap == null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
            {
                bitmap = new WriteableBitmap(width, height, 96.0, 96.0, PixelFormats.Bgr32, null);
                imgGradient.Source = bitmap;
            }

            try
            {
                // The back buffer may only be written between Lock and Unlock; finally guarantees
                // Unlock, and AddDirtyRect tells WPF what to re-render.
                bitmap.Lock();
                var backBuf = bitmap.BackBuffer;

                // first row - normal color
                for (int i = 0; i < width; i++)
                {
                    int hue = (int)Math.Floor(i * rateX);
                    *((int*)(backBuf + (i * 4))) = HSL2RGBInt(hue, 100, 100);
                }

                // other rows - copy
                var source = new System.Span<byte>((void*)backBuf, bitmap.BackBufferStride);
                for (int i = 1; i < height; i++)
                {
                    var pDest = new System.Span<byte>((void*)(backBuf + i * bitmap.BackBufferStride), bitmap.BackBufferStride);
                    source.CopyTo(pDest);
                }

                bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally
            {
                bitmap.Unlock();
            }
        }

        /// <summary>
        /// Inverse of SelectNewColor: on a 200-pixel-wide square rateX is 0.5, so saturation 50
        /// gives x 100. The mark is then offset 2 pixels up and left and stroked in the hue's
        /// contrast colour.
        /// </summary>
        private void SetColorMark(int h, int s, int l)
        {
            int width = (int)(brdSaturLight.ActualWidth - 2);
            int height = (int)(brdSaturLight.ActualHeight - 2);
            double rateX = 100.0 / width;
            double rateY = 100.0 / height;

            double x = Math.Round(s / rateX);
            double y = Math.Round(l / rateY);

            Canvas.SetLeft(colorMark, x - 2);
            Canvas.SetTop(colorMark, y - 2);
            SetMarkColor(h);
        }

        /// <summary>
        /// Clamps the pointer into 0..width-1 and 0..height-1, then converts it to percentages: on
        /// a 200-pixel width, X 150 gives saturation round(150 * 0.5) = 75. Light grows downwards,
        /// matching RedrawSaturLight where row 0 has light 0. The closing UpdateView also covers
        /// the case where hidden slider handlers skipped theirs.
        /// </summary>
        private void SelectNewColor(Point theMousePos)
        {
            int width = (int)(brdSaturLight.ActualWidth - 2);
            int height = (int)(brdSaturLight.ActualHeight - 2);
            double rateX = 100.0 / width;
            double rateY = 100.0 / height;

            if (theMousePos.X < 0)
                theMousePos.X = 0;
            else if (theMousePos.X >= width)
                theMousePos.X = width - 1;

            if (theMousePos.Y < 0)
                theMousePos.Y = 0;
            else if (theMousePos.Y >= height)
                theMousePos.Y = height - 1;

            Canvas.SetLeft(colorMark, theMousePos.X - 2);
            Canvas.SetTop(colorMark, theMousePos.Y - 2);

            sliderSat.Value = Math.Round(theMousePos.X * rateX);
            sliderLight.Value = Math.Round(theMousePos.Y * rateY);

            UpdateView(false);
        }

        /// <summary>
        /// Column j gets saturation (int)(j * 100 / width) and row i gets light (int)(i * 100 /
        /// height), so both run from 0 to at most 99. Rows are addressed by BackBufferStride, which
        /// can exceed width * 4.
        /// </summary>
        private void RedrawSaturLight(double newHue)
        {
            int hue = (int)newHue;
            int width = (int)(brdSaturLight.ActualWidth - 2);
            int height = (int)(brdSaturLight.ActualHeight - 2);
            double rateX = 100.0 / width;
            double rateY = 100.0 / height;

            var bitmap = imgSaturLight.Source as WriteableBitmap;
            if (bitmap == null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
            {
                bitmap = new WriteableBitmap(width, height, 96.0, 96.0, PixelFormats.Bgr32, null);
                imgSaturLight.Source = bitmap;
            }

            try
            {
                bitmap.Lock();
                var backBuf = bitmap.BackBuffer;

                for (int i = 0; i < height; i++)
                {
                    var rowPtr = backBuf + (i * bitmap.BackBufferStride);
                    for (int j = 0; j < width; j++)
                    {
                        unsafe
                        {
                            *((int*)(rowPtr + (j * 4))) = HSL2RGBInt(hue, (int)(rateX * j), (int)(rateY * i));
                        }
                    }
                }

                bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            }
            finally
            {
                bitmap.Unlock();
            }
        }

        /// <summary>
        /// Packs the components as 0x00RRGGBB, which a little-endian Bgr32 pixel stores as blue,
        /// green, red bytes; components 255, 128, 0 give 0xFF8000.
        /// </summary>
        internal static int HSL2RGBInt(int h, int s, int l)
        {
            int[] components = ColorSpaces.HSL2RGB(h, s, l);
            return (components[0] << 16) + (components[1] << 8) + (components[2]);
        }
        #region Color Space
        private Color getSelectedColor()
        {
            return Color.FromRgb((byte)sliderRed.Value, (byte)sliderGreen.Value, (byte)sliderBlue.Value);
        }

        /// <summary>
        /// Each assignment may run UpdateView(true) if visible; the final call recomputes from all
        /// three values.
        /// </summary>
        private void setSelectedColor(Color theColor)
        {
            sliderRed.Value = theColor.R;
            sliderGreen.Value = theColor.G;
            sliderBlue.Value = theColor.B;

            UpdateView(true, false);
        }

        /// <summary>
        /// The mIgnoreEvents flag makes slider handlers fired by the assignments below skip their
        /// own UpdateView, so the two slider groups do not ping-pong. Otherwise RGB comes from
        /// HSL2RGB on the HSL sliders and mHSB takes their values over 360 or 100, so hue 90 gives
        /// H 0.25. ValueChanged fires on every call that passes the guard.
        /// </summary>
        private void UpdateView(bool useRGB, bool notifyObserver = true)
        {
            if (!mIgnoreEvents)
            {
                mIgnoreEvents = true;
                if (useRGB)
                {
                    mHSB = ColorSpaces.ColorToHSB(Color.FromRgb((byte)sliderRed.Value, (byte)sliderGreen.Value, (byte)sliderBlue.Value), White);
                    sliderHue.Value = Math.Round(mHSB.H * 360);
                    sliderSat.Value = Math.Round(mHSB.S * 100.0);
                    sliderLight.Value = Math.Round(mHSB.B * 100.0);
                }
                else
                {
                    int[] comps = ColorSpaces.HSL2RGB((int)sliderHue.Value, (int)sliderSat.Value, (int)sliderLight.Value);
                    sliderRed.Value = comps[0];
                    sliderGreen.Value = comps[1];
                    sliderBlue.Value = comps[2];

                    mHSB.H = (float)(sliderHue.Value / 360);
                    mHSB.S = (float)(sliderSat.Value / 100);
                    mHSB.B = (float)(sliderLight.Value / 100);
                }

                ValueChanged?.Invoke(this, RGB);
                mIgnoreEvents = false;
            }
        }
        #endregion

        #region Private Data
        /// <summary>
        /// True only while a drag started on the square is in progress.
        /// </summary>
        private bool mMouseTracking;
        private bool mIgnoreEvents;
        /// <summary>
        /// H, S and B as 0..1 fractions plus the white level W.
        /// </summary>
        private HSB mHSB;
        #endregion
    }
}
