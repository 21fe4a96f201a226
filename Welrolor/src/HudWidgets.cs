using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using UI;

namespace Welrolor
{
    internal sealed class HudLabel : HudWidget
    {
        private readonly string _text;
        private readonly HudAlign _align;
        private readonly Color _color;
        private readonly int _font;
        public HudLabel(string text, HudAlign align, Color color, int fontPx = HudTheme.FontPx)
        { _text=text; _align=align; _color=color; _font=fontPx; }
        public override void Draw(HudGraphics g) => g.DrawText(_text,_color,Bounds.X,Bounds.Y,Bounds.Width,Bounds.Height, _align,_font);
    }

    internal sealed class HudButton : HudWidget
    {
        private readonly string _text; private readonly Action _onClick;
        private bool _hover, _pressed;
        public HudButton(string text, Action onClick) { _text=text; _onClick=onClick; }
        public override void Draw(HudGraphics g)
        {
            // The pressed colour shows only while the cursor is still over the button. Sliding off
            // during a press shows the plain colour.
            Color c = _pressed && _hover ? HudTheme.ButtonPress : _hover ? HudTheme.ButtonHover : HudTheme.Button;
            g.FillRoundRect(Bounds.X,Bounds.Y,Bounds.Width,Bounds.Height,HudTheme.ButtonRadius,c);
            g.DrawText(_text, HudTheme.ButtonText,Bounds.X,Bounds.Y,Bounds.Width,Bounds.Height, HudAlign.Center,HudTheme.FontPx);
        }
        public override bool OnMouseDown(float x,float y){ _pressed=true; _hover=true; RequestRedraw?.Invoke(); return true; }
        public override void OnMouseMove(float x,float y,bool dragging){ bool h=Contains(x,y); if(h!=_hover){ _hover=h; RequestRedraw?.Invoke(); } }
        /// <summary>
        /// The click fires only when the release lands inside the button. Exceptions from the
        /// action are swallowed, so the press state is already reset by then.
        /// </summary>
        public override void OnMouseUp(float x,float y,bool inside){ _pressed=false; _hover=Contains(x,y); RequestRedraw?.Invoke(); if(inside){ try{ _onClick?.Invoke(); }catch{} } }
    }

    internal sealed class HudToggle : HudWidget
    {
        private readonly Func<bool> _get;
        private readonly Action<bool> _set;
        public HudToggle(Func<bool> get, Action<bool> set) { _get=get; _set=set; }

        // Slide/switch state. _pos: 0 = off end, 1 = on end.
        private bool _inited;
        private float _pos;       // current eased position
        private float _startPos;  // position at click time (animation start)
        private bool _target;     // target state (1 = on)
        private int _t0;          // animation start tick
        private const double DurMs = 140.0;
        /// <summary>
        /// Each channel is interpolated linearly with t clamped to [0,1]. The results are truncated
        /// toward zero, not rounded.
        /// </summary>
        private static Color Lerp(Color a, Color b, float t)
        { if(t<0)t=0; if(t>1)t=1; return Color.FromArgb((int)(a.A+(b.A-a.A)*t),(int)(a.R+(b.R-a.R)*t),(int)(a.G+(b.G-a.G)*t),(int)(a.B+(b.B-a.B)*t)); }

        public override void Draw(HudGraphics g)
        {
            // The first draw takes the position from the bound state with no animation. _t0 is
            // still 0 here, so elapsed is the whole tick count and the else branch settles _pos on
            // the target.
            if (!_inited) { _pos = _get() ? 1f : 0f; _target = _get(); _inited = true; }
            double elapsed = unchecked((uint)(Environment.TickCount - _t0));
            float tgt = _target ? 1f : 0f;
            if (elapsed < DurMs)
            {
                // Smoothstep easing, u*u*(3-2u): zero slope at both ends, so the knob eases out
                // and eases in. At u = 0.5 it gives e = 0.5, at u = 0.25 it gives e = 0.15625.
                float u = (float)(elapsed / DurMs), e = u * u * (3f - 2f * u);
                _pos = _startPos + (tgt - _startPos) * e;   // from the click position, not 0
                // Each animated frame asks for another frame. The panel keeps redrawing only while
                // these requests keep coming.
                RequestAnimation?.Invoke();
            }
            else _pos = tgt;

            float h=Math.Min(Bounds.Height,15f), w=Math.Min(Bounds.Width,38f);
            float x=Bounds.X+(Bounds.Width-w)*0.5f, y=Bounds.Y+(Bounds.Height-h)*0.5f;
            g.FillRoundRect(x,y,w,h,h*0.5f, Lerp(HudTheme.ToggleOff,HudTheme.ToggleOn,_pos));
            // The knob is inset 2 px on each side. For the full 38x15 switch, kd = 11 and travel =
            // 23, so the knob's left edge runs from x+2 to x+25.
            float kd=h-4f, travel=(w-kd)-4f, kx=x+2f+travel*_pos;
            g.FillRoundRect(kx,y+2f,kd,kd,kd*0.5f, HudTheme.ToggleKnob);
        }
        public override bool OnMouseDown(float x,float y){ return true; }
        public override void OnMouseUp(float x,float y,bool inside){
            if(!inside) return;
            try{ _set(!_get()); }catch{}
            // The target is read back through _get after the set, so a setter that refuses or
            // throws leaves the switch at the real state. _startPos is the drawn position, so a
            // second click mid-slide reverses smoothly instead of jumping.
            _startPos=_pos; _target=_get(); _t0=Environment.TickCount;   // animate from current pos
            NotifyEdited?.Invoke(); RequestAnimation?.Invoke(); RequestRedraw?.Invoke();
        }
    }
    /// <summary>Numeric slider over a NumericalBinding.
    /// Drag with LMB or use the scroll wheel to change the value;
    /// the end steppers step by the binding's Increment;
    /// double-click to type an exact value.</summary>
    internal sealed class HudSlider : HudWidget
    {
        private readonly NumericalBinding _b;
        private readonly Func<double, string> _format;
        private bool _dragging, _hover;
        private double _dragValue;
        /// <summary>Conversion between the slider's value and the displayed/edited number. Defaults to identity.</summary>
        public Func<double, double> ToDisplay = v => v;
        public Func<double, double> FromDisplay = v => v;
        /// <summary>Route double-click editing through the owner (shared popup box). Set by the panel.</summary>
        public Action<HudSlider> RequestTextEdit;
        /// <summary>When true a click/drag snaps to the binding's Increment grid.</summary>
        public bool Snap;
        public NumericalBinding Binding => _b;

        public HudSlider(NumericalBinding binding, Func<double, string> format)
        { _b=binding; _format=format ?? (v=>v.ToString("0.##")); }

        // Track geometry, with stepper zones (15 px each) at the ends.
        private float TrackLeft => Bounds.X+HudTheme.StepperW;
        private float TrackRight => Bounds.Right-HudTheme.StepperW;
        private float TrackW => Math.Max(1f, TrackRight-TrackLeft);
        /// <summary>
        /// A zero or inverted min/max span is treated as 1, so the divisions in the fill and
        /// ValueFromX never divide by zero.
        /// </summary>
        private double Range { get { double r=_b.MaxValue-_b.MinValue; return r<=0 ? 1.0 : r; } }
        /// <summary>
        /// If Increment is missing or not positive, the step falls back to 1% of the range. For
        /// example, a 0..50 range steps by 0.5.
        /// </summary>
        private double Inc => _b.Increment is { } inc && inc>0 ? inc : Range/100.0;

        public override HudCursor Cursor => _hover ? HudCursor.ResizeWE : HudCursor.Default;

        public override void Draw(HudGraphics g)
        {
            float track = HudTheme.SliderH;
            float y = Bounds.Y+(Bounds.Height-track)*0.5f-1f;           // -1: visual centering of the track
            Color trackC = _hover ? HudTheme.SliderTrackHover : HudTheme.SliderTrack;
            Color fillC  = _hover ? HudTheme.SliderFillHover  : HudTheme.SliderFill;
            g.FillRoundRect(Bounds.X,y,Bounds.Width,track,track*0.5f, trackC);

            double shown = _dragging ? _dragValue : _b.CurrentValue;
            double t = (shown-_b.MinValue)/Range;  if(t<0)t=0; if(t>1)t=1;   // display fill in [0,1]: below Min shows empty, above Max shows full
            // A non-empty fill is at least one track height wide, so its rounded ends stay
            // circular near Min.
            if (t>1e-4) { float fw=(float)(t*Bounds.Width); if(fw<track) fw=track; g.FillRoundRect(Bounds.X,y,fw,track,track*0.5f, fillC); }

            g.DrawText(_format(shown), HudTheme.SliderValue, Bounds.X,y,Bounds.Width,track, HudAlign.Center,11);
        }

        private bool InLeftStepper (float x)=>x>=Bounds.X && x< Bounds.X+HudTheme.StepperW;
        private bool InRightStepper(float x)=>x<=Bounds.Right && x> Bounds.Right-HudTheme.StepperW;

        private double ValueFromX(float x)
        {
            // The 15 px stepper zones are excluded, so the value reaches Min and Max at the track
            // ends, not the widget edges. Positions outside the track clamp.
            double t=(x-TrackLeft)/TrackW; if(t<0)t=0; if(t>1)t=1;
            return _b.MinValue+t*Range;
        }
        private void ApplyValue(double value)
        {
            // Snapping rounds to the nearest multiple of Inc measured from zero, not from
            // MinValue.
            if (Snap) { double inc=Inc; if(inc>0) value=Math.Round(value/inc)*inc; }   // snap to Increment grid
            // The new value is written with soft clamping suspended, then the range is reconciled
            // to it. A stepper, wheel or typed value outside Min/Max can therefore stretch the
            // range instead of being clipped.
            _b.SoftClampSuspended=true; _b.CurrentValue=value; _b.SoftClampSuspended=false;   // direct edit: ignore the soft zone
            _b.ReconcileRangeToValue();
            NotifyEdited?.Invoke(); RequestRedraw?.Invoke();
        }

        public override bool OnMouseDown(float x,float y)
        {
            if (InLeftStepper(x)) { ApplyValue(_b.CurrentValue-Inc); return true; }
            if (InRightStepper(x)){ ApplyValue(_b.CurrentValue+Inc); return true; }
            // While dragging, only _dragValue moves. The binding is written once, on release.
            _dragging=true; _dragValue=ValueFromX(x); RequestRedraw?.Invoke();
            return true;
        }
        public override void OnMouseMove(float x,float y,bool dragging)
        {
            if (_dragging) { _dragValue=ValueFromX(x); RequestRedraw?.Invoke(); return; }   // drag the value itself, anywhere along the track
            bool h=Contains(x,y);
            if (h!=_hover) { _hover=h; RequestRedraw?.Invoke(); }
        }
        public override void OnMouseUp(float x,float y,bool inside)
        {
            if(!_dragging) return;
            _dragging=false;
            ApplyValue(_dragValue);
        }
        public override void OnMouseWheel(float x,float y,int delta)
        {
            // Each wheel notch steps by exactly one Inc whatever its size. A delta of zero writes
            // the current value back unchanged.
            ApplyValue(_b.CurrentValue+Inc*Math.Sign(delta));
        }
        public override bool WantsDoubleClick => true;
        public override void OnDoubleClick(float x,float y)
        {
            // Double-clicks on the steppers do nothing here, so rapid stepper clicks don't open
            // the edit box.
            if (InLeftStepper(x) || InRightStepper(x)) return;
            RequestTextEdit?.Invoke(this);   // owner shows the shared popup; CommitTyped applies
        }
        /// <summary>Applies a value typed in the shared popup, converted via FromDisplay.</summary>
        public void CommitTyped(double displayValue) => ApplyValue(FromDisplay(displayValue));
        /// <summary>Current binding value.</summary>
        public double CurrentValue => _b.CurrentValue;
        /// <summary>Display value the slider currently shows (converted), for the typed seed.</summary>
        public double DisplayValue => ToDisplay(_b.CurrentValue);
    }

    /// <summary>Multi-step boolean pattern button over a list of booleans, up to 12 slots.
    /// Clicking a slot toggles that step (at least one step stays true);
    /// the "+" zone appends a slot (or seeds two when empty); the "-" zone removes
    /// the last slot, and the result is written back.</summary>
    internal sealed class HudPatternButton : HudWidget
    {
        private const int MaxSlots = 12;
        private readonly Func<List<bool>> _get;
        private readonly Action<List<bool>> _set;
        private bool _pressed;

        // Hover zones: 0..(count-1) = a slot, -1 = minus zone, 1000 = plus zone, -2 = none.
        private const int ZonePlus = 1000, ZoneMinus = -1;
        private int _hoverZone = -2;

        public HudPatternButton(Func<List<bool>> get, Action<List<bool>> set)
        { _get = get; _set = set; }

        /// <summary>
        /// A null list from the getter is treated as an empty pattern.
        /// </summary>
        private List<bool> Current => _get() ?? new List<bool>();
        private float SlotsRight => Bounds.Right - HudTheme.StepperW*2;        // minus starts here
        private float SlotsW => Math.Max(1f, SlotsRight - Bounds.X);

        private int ZoneAt(float x)
        {
            // The rightmost 15 px is "+" and the 15 px before it is "-". The slots share
            // everything to the left of those.
            if (x > Bounds.Right-HudTheme.StepperW) return ZonePlus;
            if (x > SlotsRight) return ZoneMinus;
            // With no slots, the whole slot area counts as "+", so clicking "None" seeds the
            // pattern.
            var p = Current; if (p.Count==0) return ZonePlus;
            int i = (int)Math.Floor((x-Bounds.X) / (SlotsW / p.Count));
            // Slot width is SlotsW/count. For example, 204 px over 4 slots is 51 px, so x-Bounds.X
            // = 120 gives slot 2. The result is clamped to a valid slot index.
            return i<0?0:i>p.Count-1?p.Count-1:i;
        }

        public override void Draw(HudGraphics g)
        {
            var p = Current;
            float h=Math.Min(Bounds.Height,HudTheme.ButtonH), y=Bounds.Y+(Bounds.Height-h)*0.5f;

            g.FillRoundRect(Bounds.X,y,Bounds.Width,h,HudTheme.ButtonRadius, HudTheme.Button);

            if (p.Count == 0)
            {
                // Empty: show "None" but still offer "+" on the right zone.
                Color bg = _hoverZone!=-2 ? HudTheme.ButtonHover : HudTheme.Button;
                // The "None" block also covers the "-" zone.
                g.FillRoundRect(Bounds.X,y,SlotsW+HudTheme.StepperW,h,HudTheme.ButtonRadius,bg);
                g.DrawText("None", HudTheme.ButtonText, Bounds.X,y,SlotsW+HudTheme.StepperW,h, HudAlign.Center,HudTheme.FontPx,5f);
            }
            else
            {
                float sw = SlotsW/p.Count;
                for (int i=0;i<p.Count;i++)
                {
                    float sx=Bounds.X+i*sw; bool hot=_hoverZone==i;
                    Color c = p[i] ? (hot?HudTheme.SliderFillHover:HudTheme.SliderFill)
                                   : (hot?HudTheme.SliderTrackHover:HudTheme.SliderTrack);
                    g.FillRoundRect(sx+1,y+3,sw-2,h-6,5f, c);
                    g.DrawText(p[i]?"T":"F", p[i]?HudTheme.ButtonPress:HudTheme.ButtonText, sx,y,sw,h, HudAlign.Center,HudTheme.FontPx,0f);
                }
            }

            Color mC = _hoverZone==ZoneMinus ? HudTheme.ButtonHover : HudTheme.Button;
            Color pC = _hoverZone==ZonePlus  ? HudTheme.ButtonHover : HudTheme.Button;
            g.FillRoundRect(SlotsRight,y+3,14,h-6,5f, mC);
            g.FillRoundRect(Bounds.Right-HudTheme.StepperW,y+3,14,h-6,5f, pC);
            g.DrawText("-", HudTheme.Stepper, SlotsRight,y,HudTheme.StepperW,h, HudAlign.Center,HudTheme.FontPx,0f);
            g.DrawText("+", HudTheme.Stepper, Bounds.Right-HudTheme.StepperW,y,HudTheme.StepperW,h, HudAlign.Center,HudTheme.FontPx,0f);
        }

        public override bool OnMouseDown(float x,float y)
        { _pressed=true; _hoverZone=ZoneAt(x); RequestRedraw?.Invoke(); return true; }

        public override void OnMouseMove(float x,float y,bool dragging)
        { int z=Contains(x,y)?ZoneAt(x):-2; if(z!=_hoverZone){ _hoverZone=z; RequestRedraw?.Invoke(); } }

        public override void OnMouseUp(float x,float y,bool inside)
        {
            _pressed=false;
            if(!inside){ _hoverZone=-2; RequestRedraw?.Invoke(); return; }

            // The change is made on a copy and handed to the setter, so the list the getter
            // returned is never modified in place.
            var p = new List<bool>(Current);
            int zone = ZoneAt(x);

            if (zone == ZonePlus)
            {
                // Once MaxSlots is reached, "+" changes nothing but the setter is still called.
                if (p.Count==0) { p.Add(true); p.Add(false); }   // empty -> seed two steps
                else if (p.Count<MaxSlots) p.Add(true);          // new step defaults to true
            }
            else if (zone == ZoneMinus)
            {
                if (p.Count>0) p.RemoveAt(p.Count-1);
                // Guard: never let the list get into "all-false" state.
                if (p.Count>0 && p.TrueForAll(v=>!v)) p[0]=true;
            }
            else if (zone>=0 && zone<p.Count)
            {
                bool v = !p[zone];
                // Turning off the only true step is refused, and that slot stays true.
                if (!v) { if (p.Count(b=>b)<=1) v=true; }   // guard: keep at least one true step
                p[zone]=v;
            }

            try{ _set(p); }catch{}
            NotifyEdited?.Invoke(); RequestRedraw?.Invoke();
        }
    }
}
