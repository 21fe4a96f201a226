// Stand-in for Rhino's SDK (RhinoCommon): Rhino.Display.RhinoViewport.
// One camera looking along a direction (the main view starts looking straight down), drawn
// with a parallel projection onto a screen of Width x Height pixels. The world<->screen maths
// is real: the script's mouse words reach the plug-in through it. A perspective request only
// sets the flag; the projection stays parallel.
using System;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoViewport
    {
        const int DefaultWidth = 1000;
        const int DefaultHeight = 800;

        int _width = DefaultWidth;
        int _height = DefaultHeight;

        // Camera: target point, unit direction of view, unit up vector (kept orthogonal to the
        // direction), distance from the target back to the camera, and pixels per world unit.
        double _tx, _ty, _tz;
        double _dx = 0, _dy = 0, _dz = -1;
        double _ux = 0, _uy = 1, _uz = 0;
        double _distance = 1000.0;
        double _scale = 10.0;

        ConstructionPlane _cplane;

        internal RhinoViewport(RhinoView parent, string name)
        {
            ParentView = parent;
            Name = name;
            Id = Guid.NewGuid();
            IsParallelProjection = true;
        }

        public RhinoView ParentView { get; }
        public Guid Id { get; }
        public string Name { get; set; }
        public bool IsParallelProjection { get; private set; }
        public bool ConstructionGridVisible { get; set; } = true;
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.Wireframe;

        /// <summary>The view straight down the world Z axis.</summary>
        public bool IsPlanView
        {
            get { return IsParallelProjection && Math.Abs(_dx) < 1e-12 && Math.Abs(_dy) < 1e-12 && _dz < 0; }
        }

        public System.Drawing.Size Size
        {
            get { return new System.Drawing.Size(_width, _height); }
            set { _width = Math.Max(1, value.Width); _height = Math.Max(1, value.Height); Changed(); }
        }

        public System.Drawing.Rectangle Bounds
        {
            get { return new System.Drawing.Rectangle(0, 0, _width, _height); }
        }

        // ---- camera ----

        public Point3d CameraLocation
        {
            get { return new Point3d(_tx - _dx * _distance, _ty - _dy * _distance, _tz - _dz * _distance); }
        }

        public Vector3d CameraDirection
        {
            get { return new Vector3d(_dx, _dy, _dz); }
        }

        public Vector3d CameraUp
        {
            get { return new Vector3d(_ux, _uy, _uz); }
            set { SetUp(value.X, value.Y, value.Z); }
        }

        /// <summary>Unit vector of the screen's right.</summary>
        public Vector3d CameraX
        {
            get { Frame(out var x, out _, out _); return new Vector3d(x[0], x[1], x[2]); }
        }

        /// <summary>Unit vector of the screen's up.</summary>
        public Vector3d CameraY
        {
            get { Frame(out _, out var y, out _); return new Vector3d(y[0], y[1], y[2]); }
        }

        /// <summary>Unit vector from the target towards the camera.</summary>
        public Vector3d CameraZ
        {
            get { Frame(out _, out _, out var z); return new Vector3d(z[0], z[1], z[2]); }
        }

        public bool GetCameraFrame(out Plane frame)
        {
            frame = new Plane(CameraLocation, CameraX, CameraY);
            return true;
        }

        public bool SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            double l = Math.Sqrt(cameraDirection.X * cameraDirection.X + cameraDirection.Y * cameraDirection.Y + cameraDirection.Z * cameraDirection.Z);
            if (!(l > 0)) return false;
            _dx = cameraDirection.X / l; _dy = cameraDirection.Y / l; _dz = cameraDirection.Z / l;
            // A direction along world Z keeps world Y as up; any other keeps world Z as up.
            if (Math.Abs(_dx) < 1e-9 && Math.Abs(_dy) < 1e-9)
                SetUp(0, 1, 0);
            else
                SetUp(0, 0, 1);
            Changed();
            return true;
        }

        public bool SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
        {
            _tx = targetLocation.X; _ty = targetLocation.Y; _tz = targetLocation.Z;
            Changed();
            return true;
        }

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            double dx = targetLocation.X - cameraLocation.X, dy = targetLocation.Y - cameraLocation.Y, dz = targetLocation.Z - cameraLocation.Z;
            double l = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            SetCameraTarget(targetLocation, false);
            if (!(l > 0)) return;
            SetCameraDirection(new Vector3d(dx, dy, dz), false);
            _distance = l;
        }

        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            IsParallelProjection = true;
            return true;
        }

        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
        {
            IsParallelProjection = false;
            return true;
        }

        /// <summary>Centres the box and scales it to fill the screen with a small margin.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            Point3d min = box.Min, max = box.Max;
            _tx = 0.5 * (min.X + max.X); _ty = 0.5 * (min.Y + max.Y); _tz = 0.5 * (min.Z + max.Z);
            Frame(out var x, out var y, out _);
            // Extent of the box's corners along the screen axes.
            double ex = 0, ey = 0;
            for (int i = 0; i < 8; i++)
            {
                double cx = ((i & 1) == 0 ? min.X : max.X) - _tx;
                double cy = ((i & 2) == 0 ? min.Y : max.Y) - _ty;
                double cz = ((i & 4) == 0 ? min.Z : max.Z) - _tz;
                ex = Math.Max(ex, Math.Abs(cx * x[0] + cy * x[1] + cz * x[2]));
                ey = Math.Max(ey, Math.Abs(cx * y[0] + cy * y[1] + cz * y[2]));
            }
            double sx = ex > 0 ? 0.45 * _width / ex : double.MaxValue;
            double sy = ey > 0 ? 0.45 * _height / ey : double.MaxValue;
            double s = Math.Min(sx, sy);
            if (s < double.MaxValue) _scale = s;
            double diag = (max - min).Length;
            _distance = Math.Max(1000.0, 2.0 * diag);
            Changed();
            return true;
        }

        // ---- construction plane ----

        public Plane ConstructionPlane()
        {
            return GetConstructionPlane().Plane;
        }

        public ConstructionPlane GetConstructionPlane()
        {
            if (_cplane == null)
                _cplane = new ConstructionPlane { Plane = Plane.WorldXY };
            return _cplane;
        }

        public void SetConstructionPlane(ConstructionPlane cplane)
        {
            _cplane = cplane;
        }

        // ---- world <-> screen ----

        /// <summary>
        /// World to Screen: x right in pixels from the left, y down in pixels from the top, z the
        /// depth from the camera over the far distance (0 at the camera, 1 at the far plane).
        /// Screen to World is its inverse; any other pair is the identity.
        /// </summary>
        public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
        {
            if (sourceSystem == CoordinateSystem.World && destinationSystem == CoordinateSystem.Screen)
                return WorldToScreen();
            if (sourceSystem == CoordinateSystem.Screen && destinationSystem == CoordinateSystem.World)
                return ScreenToWorld();
            return Transform.Identity;
        }

        double Far { get { return 2.0 * _distance; } }

        Transform WorldToScreen()
        {
            Frame(out var x, out var y, out var z);
            var cam = CameraLocation;
            double f = Far;
            var t = Transform.Identity;
            // sx = w/2 + s * (p - target).X
            t[0, 0] = _scale * x[0]; t[0, 1] = _scale * x[1]; t[0, 2] = _scale * x[2];
            t[0, 3] = 0.5 * _width - _scale * (x[0] * _tx + x[1] * _ty + x[2] * _tz);
            // sy = h/2 - s * (p - target).Y
            t[1, 0] = -_scale * y[0]; t[1, 1] = -_scale * y[1]; t[1, 2] = -_scale * y[2];
            t[1, 3] = 0.5 * _height + _scale * (y[0] * _tx + y[1] * _ty + y[2] * _tz);
            // sz = (p - camera).Direction / far = -(p - camera).Z / far
            t[2, 0] = -z[0] / f; t[2, 1] = -z[1] / f; t[2, 2] = -z[2] / f;
            t[2, 3] = (z[0] * cam.X + z[1] * cam.Y + z[2] * cam.Z) / f;
            t[3, 0] = 0; t[3, 1] = 0; t[3, 2] = 0; t[3, 3] = 1;
            return t;
        }

        Transform ScreenToWorld()
        {
            Frame(out var x, out var y, out var z);
            var cam = CameraLocation;
            double f = Far;
            // p = camera + x * (sx - w/2) / s + y * (h/2 - sy) / s - z * far * sz
            double ox = 0.5 * _width, oy = 0.5 * _height;
            var t = Transform.Identity;
            for (int r = 0; r < 3; r++)
            {
                t[r, 0] = x[r] / _scale;
                t[r, 1] = -y[r] / _scale;
                t[r, 2] = -z[r] * f;
            }
            double[] c = { cam.X, cam.Y, cam.Z };
            for (int r = 0; r < 3; r++)
                t[r, 3] = c[r] - x[r] * ox / _scale + y[r] * oy / _scale;
            t[3, 0] = 0; t[3, 1] = 0; t[3, 2] = 0; t[3, 3] = 1;
            return t;
        }

        /// <summary>Screen point (client pixels) of a world point.</summary>
        public Point2d WorldToClient(Point3d worldPoint)
        {
            Frame(out var x, out var y, out _);
            double px = worldPoint.X - _tx, py = worldPoint.Y - _ty, pz = worldPoint.Z - _tz;
            return new Point2d(0.5 * _width + _scale * (px * x[0] + py * x[1] + pz * x[2]),
                               0.5 * _height - _scale * (px * y[0] + py * y[1] + pz * y[2]));
        }

        /// <summary>The line from the camera plane to the far plane under a client pixel.</summary>
        public Line ClientToWorld(System.Drawing.Point clientPoint)
        {
            GetFrustumLine(clientPoint.X, clientPoint.Y, out var line);
            return line;
        }

        /// <summary>The line from the camera plane (From) to the far plane (To) under screen point (x, y).</summary>
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            Frame(out var x, out var y, out _);
            var cam = CameraLocation;
            double u = (screenX - 0.5 * _width) / _scale, v = (0.5 * _height - screenY) / _scale;
            double nx = cam.X + x[0] * u + y[0] * v, ny = cam.Y + x[1] * u + y[1] * v, nz = cam.Z + x[2] * u + y[2] * v;
            double f = Far;
            worldLine = new Line(new Point3d(nx, ny, nz), new Point3d(nx + _dx * f, ny + _dy * f, nz + _dz * f));
            return true;
        }

        /// <summary>The plane through the camera whose normal points up the screen.</summary>
        public bool GetFrustumTopPlane(out Plane plane)
        {
            Frame(out var x, out var y, out var z);
            var cam = CameraLocation;
            var origin = new Point3d(cam.X + y[0] * 0.5 * _height / _scale, cam.Y + y[1] * 0.5 * _height / _scale, cam.Z + y[2] * 0.5 * _height / _scale);
            // X axis along the screen's right, Y axis into the view, so the normal is screen up.
            plane = new Plane(origin, new Vector3d(x[0], x[1], x[2]), new Vector3d(-z[0], -z[1], -z[2]));
            return true;
        }

        /// <summary>Pixels per world unit at a point (the same everywhere in a parallel view).</summary>
        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
        {
            pixelsPerUnit = _scale;
            return true;
        }

        /// <summary>Maps world points so that the pick region round a client pixel becomes the unit square.</summary>
        public Transform GetPickTransform(System.Drawing.Point clientPoint)
        {
            var t = WorldToScreen();
            // Shift so that the pixel sits at the origin; a pick box of +/-1 pixel.
            t[0, 3] -= clientPoint.X;
            t[1, 3] -= clientPoint.Y;
            return t;
        }

        /// <summary>True when some of the box lies on the screen.</summary>
        public bool IsVisible(BoundingBox bbox)
        {
            if (!bbox.IsValid) return false;
            Point3d min = bbox.Min, max = bbox.Max;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var p = WorldToClient(new Point3d((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z));
                x0 = Math.Min(x0, p.X); x1 = Math.Max(x1, p.X);
                y0 = Math.Min(y0, p.Y); y1 = Math.Max(y1, p.Y);
            }
            return x1 >= 0 && x0 <= _width && y1 >= 0 && y0 <= _height;
        }

        /// <summary>
        /// Puts back the camera saved in the viewport information: its world-to-screen transform
        /// gives the screen axes, the scale, the target and the camera distance.
        /// </summary>
        public bool SetViewProjection(ViewportInfo projection, bool propagate)
        {
            if (projection == null) return false;
            var t = projection.WorldToScreen;
            double s = Math.Sqrt(t[0, 0] * t[0, 0] + t[0, 1] * t[0, 1] + t[0, 2] * t[0, 2]);
            double zl = Math.Sqrt(t[2, 0] * t[2, 0] + t[2, 1] * t[2, 1] + t[2, 2] * t[2, 2]);
            if (!(s > 0) || !(zl > 0)) return false;
            double f = 1.0 / zl;
            double[] x = { t[0, 0] / s, t[0, 1] / s, t[0, 2] / s };
            double[] y = { -t[1, 0] / s, -t[1, 1] / s, -t[1, 2] / s };
            double[] z = { -t[2, 0] * f, -t[2, 1] * f, -t[2, 2] * f };
            double distance = 0.5 * f;
            double xt = (0.5 * _width - t[0, 3]) / s;
            double yt = (t[1, 3] - 0.5 * _height) / s;
            double zt = t[2, 3] * f - distance;
            _scale = s;
            _distance = distance;
            _dx = -z[0]; _dy = -z[1]; _dz = -z[2];
            _ux = y[0]; _uy = y[1]; _uz = y[2];
            _tx = x[0] * xt + y[0] * yt + z[0] * zt;
            _ty = x[1] * xt + y[1] * yt + z[1] * zt;
            _tz = x[2] * xt + y[2] * yt + z[2] * zt;
            Changed();
            return true;
        }

        // ---- frame helpers ----

        void Changed()
        {
            ParentView?.RaiseModified();
        }

        void SetUp(double ux, double uy, double uz)
        {
            // Removes the part along the direction; an up along the direction keeps the old up.
            double d = ux * _dx + uy * _dy + uz * _dz;
            ux -= d * _dx; uy -= d * _dy; uz -= d * _dz;
            double l = Math.Sqrt(ux * ux + uy * uy + uz * uz);
            if (!(l > 1e-12)) return;
            _ux = ux / l; _uy = uy / l; _uz = uz / l;
        }

        /// <summary>Screen right (x), screen up (y) and towards the camera (z), as unit vectors.</summary>
        void Frame(out double[] x, out double[] y, out double[] z)
        {
            z = new[] { -_dx, -_dy, -_dz };
            y = new[] { _ux, _uy, _uz };
            // x = y cross z
            x = new[] { y[1] * z[2] - y[2] * z[1], y[2] * z[0] - y[0] * z[2], y[0] * z[1] - y[1] * z[0] };
        }
    }
}
