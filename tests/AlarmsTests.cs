using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Server.Services.Escalation;

namespace ModbusDatalogger.Tests;

public class EscalationPlannerTests
{
    static EscalationPolicy Policy(int id, int order, string min, string areas = "", string levels = "[{\"delayMinutes\":0},{\"delayMinutes\":10}]") =>
        new() { Id = id, Name = "P" + id, SortOrder = order, MinPriority = min, Areas = areas, LevelsJson = levels };

    [Fact]
    public void The_first_policy_matching_priority_and_area_owns_the_alarm()
    {
        var policies = new List<EscalationPolicy>
        {
            Policy(1, 2, "High"),
            Policy(2, 1, "Critical", "Intake, P10"),
            new() { Id = 3, SortOrder = 0, MinPriority = "Low", Enabled = false },
        };
        Assert.Equal(2, EscalationPlanner.PolicyFor(policies, "Critical", "FT101", "Intake/Pumps")!.Id);
        Assert.Equal(1, EscalationPlanner.PolicyFor(policies, "Critical", "FT201", "Outfall")!.Id);
        Assert.Equal(1, EscalationPlanner.PolicyFor(policies, "High", "FT101", "Intake")!.Id);
        Assert.Null(EscalationPlanner.PolicyFor(policies, "Medium", "FT101", "Intake"));
    }

    [Fact]
    public void On_duty_follows_the_rota_with_monday_as_bit0_and_overnight_shifts()
    {
        var shifts = new List<OnCallShift>
        {
            new() { DaysMask = 0b0011111, StartTime = "08:00", EndTime = "20:00", ContactIds = "1" },  // Mon-Fri days
            new() { DaysMask = 0b0000001, StartTime = "20:00", EndTime = "06:00", ContactIds = "2,3" }, // Monday night
            new() { DaysMask = 0b1100000, StartTime = "08:00", EndTime = "20:00", ContactIds = "4" },  // weekend
            new() { DaysMask = 127, StartTime = "00:00", EndTime = "23:00", ContactIds = "5", Enabled = false },
        };
        var monday = new DateTime(2026, 6, 1); // a Monday
        Assert.Equal(new[] { 1 }, EscalationPlanner.OnDuty(shifts, monday.AddHours(10)));
        Assert.Equal(new[] { 2, 3 }, EscalationPlanner.OnDuty(shifts, monday.AddHours(21)));
        Assert.Equal(new[] { 2, 3 }, EscalationPlanner.OnDuty(shifts, monday.AddDays(1).AddHours(3)));
        Assert.Empty(EscalationPlanner.OnDuty(shifts, monday.AddHours(3)));   // Sunday night is not on the rota
        Assert.Equal(new[] { 4 }, EscalationPlanner.OnDuty(shifts, monday.AddDays(5).AddHours(9)));
    }

    [Fact]
    public void Levels_go_out_on_time_and_the_current_level_repeats_until_the_next()
    {
        var p = Policy(1, 0, "High");
        p.RepeatMinutes = 4;
        var levels = EscalationPlanner.Levels(p);
        var t0 = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var inc = new AlarmIncident { Priority = "High", ClockStartUtc = t0, RaisedAtUtc = t0 };
        string At(int min) => string.Join(",", EscalationPlanner.Due(inc, p, levels, t0.AddMinutes(min), t0.AddMinutes(min))
            .Select(d => $"{d.Kind}{d.Level}"));

        Assert.Equal("Raised1", At(0));
        Assert.Equal("", At(3));
        Assert.Equal("Repeat1", At(4));
        Assert.Equal("Escalated2", At(10));
        Assert.Equal("", At(13));
        Assert.Equal("Repeat2", At(14));
        Assert.Equal(2, inc.NextLevel);
        Assert.Equal(t0.AddMinutes(14), inc.LastNotifiedAtUtc);
    }

    [Fact]
    public void Quiet_hours_hold_lower_priorities_and_let_higher_ones_through()
    {
        var p = Policy(1, 0, "Low");
        (p.QuietStart, p.QuietEnd, p.QuietMinPriority) = ("22:00", "06:00", "High");
        var levels = EscalationPlanner.Levels(p);
        var night = new DateTime(2026, 6, 1, 23, 0, 0);
        var low = new AlarmIncident { Priority = "Medium", ClockStartUtc = night };
        var high = new AlarmIncident { Priority = "High", ClockStartUtc = night };

        var six = night.AddHours(7);
        Assert.Empty(EscalationPlanner.Due(low, p, levels, six.AddSeconds(-1), six.AddSeconds(-1)));
        Assert.Single(EscalationPlanner.Due(high, p, levels, night, night));
        // At 06:00 level 1 goes out (the last quiet tick held the clock), and level 2 keeps its full 10 minutes from then.
        Assert.Equal(1, Assert.Single(EscalationPlanner.Due(low, p, levels, six, six)).Level);
        Assert.Empty(EscalationPlanner.Due(low, p, levels, six.AddMinutes(9), six.AddMinutes(9)));
        Assert.Equal(2, Assert.Single(EscalationPlanner.Due(low, p, levels, six.AddMinutes(10), six.AddMinutes(10))).Level);
    }
}
