/*
 * Checks how IconAssignment maps connected controllers onto tray slots. It covers which controller
 * each slot shows, how the owners and shown arrays are rewritten in place, and which models
 * SharedModels reports.
 */
using BatteryOnPC.Core.Models;
using BatteryOnPC.Core.Monitoring;

namespace Core.Tests;

public sealed class IconAssignmentTests
{
    /// <summary>
    /// Key and Identity are the same text, so tests can name a controller by identity alone.
    /// </summary>
    private static ControllerInfo C(string identity, int? percent) => new(identity, identity, percent);

    [Fact]
    public void NewControllersFillSlotsLowestFirstThenKeepThem()
    {
        string?[] owners = [null, null];
        string?[] shown = [null, null];

        // Empty slots take controllers lowest percent first, so Pad|2 at 20 goes to slot 0. Both
        // arrays record the assignment.
        var slots = IconAssignment.Assign([C("Pad|1", 60), C("Pad|2", 20)], owners, shown);
        Assert.Equal(new[] { "Pad|2", "Pad|1" }, slots.Select(s => s?.Identity));
        Assert.Equal(new[] { "Pad|2", "Pad|1" }, owners);
        Assert.Equal(new[] { "Pad|2", "Pad|1" }, shown);

        // Pad|1 now reads lower, but owned slots keep their controllers, so the order does not
        // flip.
        slots = IconAssignment.Assign([C("Pad|1", 10), C("Pad|2", 20)], owners, shown);
        Assert.Equal(new[] { "Pad|2", "Pad|1" }, slots.Select(s => s?.Identity));
    }

    [Fact]
    public void ModelOnlyOwnerTakesItsModelAndAbsentOwnerLendsItsSlot()
    {
        string?[] owners = ["Pad", "Stick|1"];
        string?[] shown = [null, null];

        // Pad|7 matches slot 0's model-only owner, which is narrowed to Pad|7. Stick|1 is absent,
        // so its slot shows Stick|2 but keeps Stick|1 as owner.
        var slots = IconAssignment.Assign([C("Stick|2", 40), C("Pad|7", 60)], owners, shown);

        Assert.Equal(new[] { "Pad|7", "Stick|2" }, slots.Select(s => s?.Identity));
        Assert.Equal(new[] { "Pad|7", "Stick|1" }, owners);

        // A controller that a later slot owns exactly stays with that slot.
        owners = ["Pad", "Pad|7"];
        slots = IconAssignment.Assign([C("Pad|7", 60)], owners, [null, null]);
        Assert.Equal(new[] { null, "Pad|7" }, slots.Select(s => s?.Identity));
        Assert.Equal(new[] { "Pad", "Pad|7" }, owners);
    }

    [Fact]
    public void FreeSlotKeepsWhatItShowedBefore()
    {
        string?[] owners = ["Pad|1", null];
        string?[] shown = [null, "Pad|2"];

        // Pad|3 is lowest, but the unowned slot keeps Pad|2, which it showed before and is still
        // connected. Pad|3 gets no slot.
        var slots = IconAssignment.Assign([C("Pad|3", 5), C("Pad|2", 10), C("Pad|1", 50)], owners, shown);

        Assert.Equal(new[] { "Pad|1", "Pad|2" }, slots.Select(s => s?.Identity));
        Assert.Equal(new[] { "Pad|1", "Pad|2" }, shown);
    }

    [Fact]
    public void ListsOfDifferentLengthsThrow()
    {
        // Three empty lists besides one owner slot: owners and shown differ in length.
        Assert.Throws<ArgumentException>(() => IconAssignment.Assign([], [null], []));
    }

    [Fact]
    public void SharedModelsIgnoreAModelOnlyOwnerOfAKnownModel()
    {
        // Pad|1 and owner Pad|2 are different units of one model. The bare Stick owner does not
        // count.
        var shared = IconAssignment.SharedModels([C("Pad|1", 50), C("Stick|1", 40)], ["Pad|2", "Stick", null]);

        Assert.Equal(new[] { "Pad" }, shared);
    }
}
