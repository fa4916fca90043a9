/*
 * Recognizes two pointer gestures from a stream of timestamped screen points: a closed loop drawn
 * roughly as a circle or ellipse, or a quick left–right shake. Callers feed every point to
 * Consume, which returns true once per recognized gesture and exposes its bounding rectangle in
 * RecognizedBounds until the next call. Loop detection keeps a short, time-limited history of
 * samples and tests trailing runs of it against geometric circle checks. Shake detection, chosen
 * at construction, is handed off to HorizontalShakeRecognizer, which keeps its own running state.
 */
using System.Windows;

namespace WELVORO.Windows.QuickCapture;

/// <summary>
/// The "off" sensitivity disables recognition. Other values choose time windows, and any value
/// other than "low" or "medium" gets the 2-unit window. When horizontalShake is true, loops are
/// never tested.
/// </summary>
internal sealed class GestureRecognizer(string sensitivity = "high", bool horizontalShake = false)
{
    /// <summary>
    /// Recent samples in arrival order, capped at 160 entries, with the newest last.
    /// </summary>
    private readonly List<(Point Point, double Time)> _samples = new(capacity: 160);
    private readonly HorizontalShakeRecognizer _shake = new(sensitivity);
    private const double SlowDuration = 2;
    private const double FastDuration = 0.21666666666666667;

    public Rect? RecognizedBounds { get; private set; }

    private double Duration => sensitivity switch
    {
        "low" => FastDuration,
        "medium" => 0.3909774436090226,
        _ => SlowDuration,
    };

    public void Reset()
    {
        _samples.Clear();
        RecognizedBounds = null;
        _shake.Reset();
    }

    /// <summary>
    /// Samples must arrive with strictly increasing time. A gap or jump starts a fresh stroke
    /// instead of rejecting the point.
    /// </summary>
    public bool Consume(Point point, double time)
    {
        // Cleared on every call so the bounds only ever describe a gesture completed by this very
        // point.
        RecognizedBounds = null;
        if (sensitivity == "off" || !double.IsFinite(point.X) ||
            !double.IsFinite(point.Y) || !double.IsFinite(time))
        {
            Reset();
            return false;
        }

        if (horizontalShake)
        {
            var shook = _shake.Consume(point, time);
            RecognizedBounds = _shake.Bounds;
            return shook;
        }

        if (_samples.Count > 0)
        {
            var previous = _samples.Last();
            // A time going backwards, a pause over 0.28, or a jump of 500 or more on either axis
            // means a new stroke. The history is dropped and this point becomes its first sample.
            if (time <= previous.Time || time - previous.Time > 0.28 ||
                Math.Abs(point.X - previous.Point.X) >= 500 ||
                Math.Abs(point.Y - previous.Point.Y) >= 500)
                Reset();
        }

        // Keeps only samples within Duration of the newest point, so one loop must fit in that
        // window.
        _samples.RemoveAll(sample =>
            time - sample.Time > Duration);
        _samples.Add((point, time));
        if (_samples.Count > 160) _samples.RemoveAt(0);
        if (_samples.Count < 8) return false;

        var bounds = new Rect(point, point);
        // Walks backwards from the newest point, so the shortest trailing run that closes a loop
        // wins.
        for (var start = _samples.Count - 2; start >= 0; start--)
        {
            var old = _samples[start];
            bounds.Union(old.Point);
            // A candidate start needs 8 samples in the run, or 12 if it spans more than 0.325. The
            // run's box must be at least 32 by 12. The start must lie within half of the box's
            // half-size of the current point, as a normalized distance. Only then is the costlier
            // IsCircle test run.
            if (_samples.Count - start < (time - old.Time <= 0.325 ? 8 : 12) ||
                Math.Max(bounds.Width, bounds.Height) < 32 ||
                Math.Min(bounds.Width, bounds.Height) < 12 ||
                Length((old.Point.X - point.X) / (bounds.Width / 2),
                       (old.Point.Y - point.Y) / (bounds.Height / 2)) > 0.5 ||
                !IsCircle(start, bounds)) continue;

            // Clearing the history keeps the same loop from being reported again on the next
            // point.
            Reset();
            RecognizedBounds = bounds;
            return true;
        }

        return false;
    }

    private static double Length(double x, double y) => Math.Sqrt(x * x + y * y);

    /// <summary>
    /// Tests whether samples[start..end] trace one closed, convex-ish turn around an ellipse, after
    /// normalizing that ellipse to a unit circle.
    /// </summary>
    private bool IsCircle(int start, Rect bounds)
    {
        var origin = new Point(bounds.X + bounds.Width / 2,
                               bounds.Y + bounds.Height / 2);
        var length = 0.0;
        var x = 0.0;
        var y = 0.0;
        var xx = 0.0;
        var yy = 0.0;
        var xy = 0.0;
        // Starting from the last sample makes the first segment join the end back to the start, so
        // the moments describe a closed outline.
        var previous = _samples[^1].Point;
        for (var index = start; index < _samples.Count; index++)
        {
            var first = previous - origin;
            var second = _samples[index].Point - origin;
            var delta = second - first;
            var leg = delta.Length;
            length += leg;
            x += leg * (first.X + second.X) / 2;
            y += leg * (first.Y + second.Y) / 2;
            xx += leg * (first.X * first.X + first.X * second.X + second.X * second.X) / 3;
            yy += leg * (first.Y * first.Y + first.Y * second.Y + second.Y * second.Y) / 3;
            xy += leg * (2 * first.X * first.Y + first.X * second.Y +
                         second.X * first.Y + 2 * second.X * second.Y) / 6;
            previous = _samples[index].Point;
        }
        if (length <= 0) return false;

        x /= length;
        y /= length;
        // Orientation of the principal axis, from the length-weighted covariance of the outline.
        // Rotating by it aligns an ellipse's axes with x and y.
        var angle = Math.Atan2(2 * (xy / length - x * y),
                               xx / length - x * x - yy / length + y * y) / 2;
        var cosine = Math.Cos(angle);
        var sine = Math.Sin(angle);
        var projected = Rect.Empty;
        Point Project(Point point)
        {
            var vector = point - origin;
            return new(vector.X * cosine + vector.Y * sine,
                       -vector.X * sine + vector.Y * cosine);
        }
        Point Normal(Point point)
        {
            var pt = Project(point);
            return new((pt.X - projected.X - projected.Width / 2) /
                           (projected.Width / 2),
                       (pt.Y - projected.Y - projected.Height / 2) /
                           (projected.Height / 2));
        }
        // Three-point moving average in normalized space. The run's two end samples are left
        // unsmoothed.
        Point Smooth(int index) => index == start || index == _samples.Count - 1
            ? Normal(_samples[index].Point)
            : Normal(new((_samples[index - 1].Point.X + _samples[index].Point.X +
                          _samples[index + 1].Point.X) / 3,
                         (_samples[index - 1].Point.Y + _samples[index].Point.Y +
                          _samples[index + 1].Point.Y) / 3));
        // One-sided second-order difference, equal to twice the derivative at a, pointing away
        // from b. It is negated at the start so both tangents follow the drawing direction.
        Vector Endpoint(int a, int b, int c)
        {
            var pa = Normal(_samples[a].Point);
            var pb = Normal(_samples[b].Point);
            var pc = Normal(_samples[c].Point);
            return new(3 * pa.X - 4 * pb.X + pc.X, 3 * pa.Y - 4 * pb.Y + pc.Y);
        }
        for (var index = start; index < _samples.Count; index++)
            projected.Union(Project(_samples[index].Point));
        // Also keeps Normal from dividing by a zero half-width or half-height.
        if (Math.Min(projected.Width, projected.Height) < 12 ||
            Math.Max(projected.Width, projected.Height) < 32)
            return false;

        var finish = _samples.Count - 1;
        // The smoothed ends must meet within 0.5 of the unit radius.
        var seam = Smooth(start) - Smooth(finish);
        if (seam.Length > 0.5) return false;
        var startTangent = -Endpoint(start, start + 1, start + 2);
        var finishTangent = Endpoint(finish, finish - 1, finish - 2);
        var tangents = startTangent.Length * finishTangent.Length;
        // Start and end tangents must agree within 60° (cosine of at least 0.5), so the loop
        // closes smoothly rather than doubling back.
        if (tangents <= 0 || Vector.Multiply(startTangent, finishTangent) / tangents < 0.5)
            return false;
        var signedTurn = 0.0;
        var unsignedTurn = 0.0;
        var estimatedPath = 0.0;
        var signedCross = 0.0;
        var departure = 0.0;
        var startSample = Smooth(start);
        var previousSample = startSample;
        for (var index = start; index <= finish; index++)
        {
            var sample = Smooth(index);
            var scale = Length(sample.X, sample.Y);
            // Each point must stay between 0.55 and 1.5 of the unit radius, and no step may turn
            // more than 90° about the centre.
            if (scale is < 0.55 or > 1.5) return false;
            if (index > start)
            {
                var cross = previousSample.X * sample.Y - previousSample.Y * sample.X;
                var turn = Math.Atan2(cross, previousSample.X * sample.X + previousSample.Y * sample.Y);
                if (Math.Abs(turn) > Math.PI / 2) return false;
                signedTurn += turn;
                unsignedTurn += Math.Abs(turn);
                var leg = (sample - previousSample).Length;
                estimatedPath += leg;
                signedCross += cross;
                departure += Math.Pow(scale - 1, 2) * leg;
            }
            previousSample = sample;
        }
        // The net turn must be about one revolution (5.85 to 7 radians, against 2π ≈ 6.28). At
        // least 85% of the turning must go one way, and the RMS radial deviation can be at most
        // 0.22.
        if (estimatedPath <= 0 || unsignedTurn <= 0 ||
            (Math.Abs(signedTurn) is < 5.85 or > 7) ||
            Math.Abs(signedTurn) / unsignedTurn < 0.85 ||
            Math.Sqrt(departure / estimatedPath) > 0.22)
            return false;
        // Duration is extrapolated to a full turn. A span of 0.5 with a 6-radian turn gives
        // 0.5·2π/6 ≈ 0.52, which passes only the 2-unit window.
        if ((_samples[finish].Time - _samples[start].Time) *
            (2 * Math.PI / Math.Abs(signedTurn)) > Duration) return false;
        // Closing the polygon lets signedCross become twice its shoelace area. The return value is
        // the isoperimetric ratio 4πA/P², which is 1 for a circle and π/4 ≈ 0.785 for a square, so
        // a square is rejected.
        estimatedPath += (startSample - previousSample).Length;
        signedCross += previousSample.X * startSample.Y - previousSample.Y * startSample.X;
        return 2 * Math.PI * Math.Abs(signedCross) / (estimatedPath * estimatedPath) >= 0.86;
    }
}

/// <summary>
/// Counts horizontal direction reversals of at least a set amplitude within a time window. Points
/// arrive one at a time through Consume.
/// </summary>
internal sealed class HorizontalShakeRecognizer(string sensitivity)
{
    private Point? _previous;
    private double _time;
    private double _started;
    private double _extreme;
    private double _direction;
    private double _horizontal;
    private double _vertical;
    private int _legs;
    private Rect _bounds;

    public Rect? Bounds { get; private set; }

    public void Reset()
    {
        _previous = null;
        _legs = 0;
        _direction = _horizontal = _vertical = 0;
        Bounds = null;
    }

    public bool Consume(Point point, double time)
    {
        // Higher sensitivity needs smaller swings (16 vs 24 vs 36) and allows longer windows.
        int amplitude = sensitivity switch
        {
            "high" => 16,
            "low" => 36,
            _ => 24,
        };
        double duration = sensitivity switch
        {
            "high" => 1.05,
            "low" => 0.7,
            _ => 0.85,
        };
        if (sensitivity == "off") { Reset(); return false; }
        // Any break starts a new attempt seeded with this point: no prior point, a non-increasing
        // time, a gap over 0.22, the window since _started running out, or a jump of 500 or more.
        // Seeding resets _started, so the whole shake must fit in one window.
        if (_previous is not { } previous ||
            time <= _time || time - _time > 0.22 ||
            time - _started > duration ||
            Math.Abs(point.X - previous.X) >= 500 ||
            Math.Abs(point.Y - previous.Y) >= 500)
        {
            Reset();
            _previous = point;
            _started = _time = time;
            _extreme = point.X;
            _bounds = new(point, point);
            return false;
        }
        _previous = point;
        _time = time;
        _bounds.Union(point);
        _horizontal += Math.Abs(point.X - previous.X);
        _vertical += Math.Abs(point.Y - previous.Y);
        // The first leg starts once X moves amplitude away from the seed. Later moves further in
        // the same direction extend the extreme. A pull-back of at least amplitude from the
        // extreme flips direction and counts another leg.
        if (_direction == 0)
        {
            if (Math.Abs(point.X - _extreme) < amplitude) return false;
            _direction = Math.Sign(point.X - _extreme);
            _extreme = point.X;
            _legs = 1;
        }
        else if ((point.X - _extreme) * _direction > 0)
        {
            _extreme = point.X;
        }
        else if ((_extreme - point.X) * _direction >= amplitude)
        {
            _direction = -_direction;
            _extreme = point.X;
            _legs++;
        }
        // With "high", swinging right 16, left 16, right 16, left 16 gives 4 legs. Total
        // horizontal travel must also be at least 2.5 times the vertical travel.
        if (_legs < 4 || _horizontal < _vertical * 2.5) return false;
        var result = _bounds;
        Reset();
        Bounds = result;
        return true;
    }
}
