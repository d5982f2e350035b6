/*
 * Drives motion through the card and checks it against the server's simulated profiles: point
 * moves, jog, homing, emergency stop, line, multi-axis and arc moves. The constructor turns servo
 * on for axes 0 and 1, because a move with servo off returns -3001. The helpers drop each getter's
 * return code and keep only its value. Status passes the raw status through NormalizeAxisStatus
 * before any flag is tested. Motion unfolds over time on the server, so the tests poll with
 * WaitUntil or NextPolls instead of reading once after a command.
 */
using BRAVANIA.Motion.Enums;
using BRAVANIA.Motion.Requests;

namespace Plugin.Motion.TcpSimulate.Tests;

public class CardMotionTests : CardTestBase
{
    public CardMotionTests()
    {
        Assert.Equal(0, Card.SetServo(0, 1));
        Assert.Equal(0, Card.SetServo(1, 1));
    }

    private double Position(int axisNo) { Card.GetPosition(axisNo, out var position); return position; }
    private double Speed(int axisNo) { Card.GetSpeed(axisNo, out var speed); return speed; }
    private MotionStatus Status(int axisNo) { Card.GetAxisStatus(axisNo, out var status); return Card.NormalizeAxisStatus(axisNo, status); }
    private int Done(int axisNo) { Card.GetAxisDone(axisNo, out var done); return done; }

    /// <summary>
    /// An axis counts as arrived when its position is within 1e-9 of the target and its done flag
    /// is 1.
    /// </summary>
    private void WaitArrived(int axisNo, double target)
        => WaitUntil(() => Math.Abs(Position(axisNo) - target) < 1e-9 && Done(axisNo) == 1);

    [Fact]
    public void AbsAndRelMovesRunOverTimeAndArrive()
    {
        // This moves from 0 to 10 with speed 20 and 100 for both ramps. Partway up the ramp the
        // speed is between 6 and 14, and the reported acceleration is near 100.
        Assert.Equal(0, Card.AbsMove(0, 10, 0, 20, 100, 100));
        WaitUntil(() => Speed(0) is > 6 and < 14);
        Card.GetAcceleration(0, out var acceleration);
        Assert.InRange(acceleration, 60, 140);
        Assert.True(Status(0).HasFlag(MotionStatus.Moving));
        Assert.Equal(0, Done(0));

        WaitArrived(0, 10);
        Assert.Equal(MotionStatus.Stopped, Status(0) & (MotionStatus.Stopped | MotionStatus.Moving));
        Assert.Equal(0, Speed(0));
        // The recorded curve starts below 10, peaks near the speed of 20, and ends with speed 0
        // exactly on the target.
        var samples = Card.GetMotionCurve(0).Samples;
        Assert.InRange(samples.Max(s => s.SpeedMmPerSec), 19, 20.01);
        Assert.True(samples[0].SpeedMmPerSec < 10 && samples[^1].SpeedMmPerSec == 0);
        Assert.Equal(10, samples[^1].PositionMm);

        // A relative move of -4 from 10 ends at 6 with both ramps at 0. If the short move finishes
        // between polls the Negative flag is never seen, so Done == 1 is accepted instead.
        Assert.Equal(0, Card.RelMove(0, -4, 0, 40, 0, 0));
        WaitUntil(() => Status(0).HasFlag(MotionStatus.Negative) || Done(0) == 1);
        WaitArrived(0, 6);
    }

    [Fact]
    public void JogRunsUntilStoppedWhereItIs()
    {
        // Speed -50 runs the axis in the negative direction with no end point.
        Assert.Equal(0, Card.JogMove(0, 0, -50, 0, 0));
        WaitUntil(() => Position(0) < -1);
        Assert.True(Status(0).HasFlag(MotionStatus.Moving | MotionStatus.Negative));

        // Two positions read polls apart are equal, so the axis holds where it stopped and reports
        // done and Stopped.
        Assert.Equal(0, Card.AxisStop(0, 0));
        NextPolls();
        var stoppedAt = Position(0);
        NextPolls();
        Assert.Equal(stoppedAt, Position(0));
        Assert.Equal(0, Speed(0));
        Assert.Equal(1, Done(0));
        Assert.True(Status(0).HasFlag(MotionStatus.Stopped));
    }

    [Fact]
    public void HomingSettlesAtTheOffset()
    {
        // Starting at 5 makes the run toward home visible. The last argument, 2, is where the axis
        // finally settles.
        Assert.Equal(0, Card.SetPosition(0, 5));
        Assert.Equal(0, Card.HomeMove(0, 0, -1, 50, 0, 0, 2));
        WaitArrived(0, 2);
        // It runs to the home position before it settles at the offset.
        Assert.Contains(Card.GetMotionCurve(0).Samples, s => s.PositionMm < 1.5);
    }

    [Fact]
    public void EmergencyStopLeavesFailedUntilCleared()
    {
        // The emergency stop leaves Failed set with done at 1, and Failed stays until
        // ClearAxisError.
        Assert.Equal(0, Card.JogMove(0, 0, 50, 0, 0));
        WaitUntil(() => Position(0) > 0.5);
        Assert.Equal(0, Card.AxisEStop(0, 0));
        NextPolls();
        Assert.True(Status(0).HasFlag(MotionStatus.Failed));
        Assert.Equal(1, Done(0));

        Assert.Equal(0, Card.ClearAxisError(0));
        NextPolls();
        Assert.False(Status(0).HasFlag(MotionStatus.Failed));
    }

    [Fact]
    public void SetPositionReadsBackWithoutMotion()
    {
        // SetPosition changes the reading at once and on the server without starting any motion.
        Assert.Equal(0, Card.SetPosition(0, 42.5));
        Assert.Equal(42.5, Position(0));
        NextPolls();
        Assert.Equal(42.5, Position(0));
        Assert.Equal(0, Speed(0));
        Assert.Equal(1, Done(0));
    }

    [Fact]
    public void LineAndMultiAxisMovesArriveTogether()
    {
        // A line move from (0,0) to (3,4) keeps the axes in proportion: while moving, axis 1 stays
        // at 4/3 of axis 0, so both arrive together.
        var velocity = new VelocityProfile { MaxVelocity = 25 };
        Assert.Equal(0, Card.LineMove(0, new LineMoveRequest { Axes = [0, 1], TargetPositions = [3, 4], Velocity = velocity }));
        WaitUntil(() => Done(0) == 0 && Position(0) > 0.3 && Math.Abs(Position(1) - Position(0) * 4 / 3) < 1e-6);
        WaitArrived(0, 3);
        WaitArrived(1, 4);

        // An absolute move to (1,1) followed by a relative move of (2,-1) lands at (3,0).
        Assert.Equal(0, Card.MultiAxisAbsMove(new MultiAxisMoveRequest { Axes = [0, 1], TargetPositions = [1, 1], Velocity = velocity }));
        WaitArrived(0, 1);
        WaitArrived(1, 1);
        Assert.Equal(0, Card.MultiAxisRelMove(new MultiAxisMoveRequest { Axes = [0, 1], TargetPositions = [2, -1], Velocity = velocity }));
        WaitArrived(0, 3);
        WaitArrived(1, 0);
    }

    [Fact]
    public void ArcArrivesAtItsEndAlongTheCircle()
    {
        // A counter-clockwise quarter arc of radius 10 around the origin runs from (10,0) to
        // (0,10). Partway, both coordinates lie between 1 and 9 and the distance from the center
        // stays 10.
        Card.SetPosition(0, 10);
        Card.SetPosition(1, 0);
        Assert.Equal(0, Card.ArcMove(0, new ArcMoveRequest
        {
            AxisX = 0, AxisY = 1, EndX = 0, EndY = 10, CenterX = 0, CenterY = 0, Clockwise = false,
            Velocity = new VelocityProfile { MaxVelocity = 40 },
        }));
        WaitUntil(() => Done(0) == 0 && Position(0) is > 1 and < 9 && Position(1) is > 1 and < 9
                        && Math.Abs(Math.Sqrt(Position(0) * Position(0) + Position(1) * Position(1)) - 10) < 1e-6);
        WaitArrived(0, 0);
        WaitArrived(1, 10);
    }

    [Fact]
    public void MoveWithServoOffIsRefusedAndLeavesTheAxisIdle()
    {
        Assert.Equal(0, Card.SetServo(0, 0));
        // The refused move returns -3001, and the axis stays done at position 0 without Moving.
        Assert.Equal(-3001, Card.AbsMove(0, 10, 0, 20, 0, 0));
        Assert.Equal(1, Done(0));
        NextPolls();
        Assert.Equal(0, Position(0));
        Assert.False(Status(0).HasFlag(MotionStatus.Moving));
    }
}
