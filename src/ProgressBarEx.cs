using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolviNo {
    // A flat progress bar in the installer's dark palette: a track with a fill of Value percent, or,
    // while indeterminate, a pulse that TickPulse moves across the track.
    internal class ProgressBarEx : Control {
        private static readonly Color TrackColor = Color.FromArgb(36, 41, 54);
        private static readonly Color FillColor = Color.FromArgb(59, 130, 246);

        private bool _indeterminate;
        private double _value;
        private double _pulse;

        public ProgressBarEx() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = TrackColor;
        }

        public bool Indeterminate {
            get { return _indeterminate; }
            set {
                _indeterminate = value;
                _pulse = 0;
                Invalidate();
            }
        }

        // Setting a value shows it, so the bar stops pulsing.
        public double Value {
            get { return _value; }
            set {
                _value = Math.Max(0, Math.Min(100, value));
                _indeterminate = false;
                Invalidate();
            }
        }

        public void TickPulse() {
            if (!_indeterminate) return;
            _pulse = (_pulse + 0.02) % 1.0;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(TrackColor);
            using (var brush = new SolidBrush(FillColor)) {
                if (_indeterminate) {
                    int w = Width / 3;
                    int x = (int)(-w + (Width + w) * _pulse);
                    e.Graphics.FillRectangle(brush, x, 0, w, Height);
                } else {
                    e.Graphics.FillRectangle(brush, 0, 0, (int)(Width * _value / 100.0), Height);
                }
            }
        }
    }
}
