/*
 * Tests round event dispatch: subscribers run in ascending priority, a throwing one is reported
 * through its owner's warning sink without stopping the rest, and refused subscriptions return
 * false.
 */
using System;
using System.Collections.Generic;
using TelleTec.Lifecycle;
using Xunit;

namespace TelleTec.Tests
{
    public class RoundEventsTests : IDisposable
    {
        public RoundEventsTests()
        {
            // Both registries are static, so resetting here and in Dispose keeps subscriptions and
            // sinks from leaking between tests.
            RoundEvents.ResetForTests();
            ModuleTickRegistry.ResetForTests();
        }

        public void Dispose()
        {
            RoundEvents.ResetForTests();
            ModuleTickRegistry.ResetForTests();
        }

        [Fact]
        public void Raise_RunsSubscribersInOrder_PastAThrowingOne_AndLatchesEndOfGame()
        {
            var ran = new List<string>();
            var warnings = new List<string>();
            // Every owner's warnings go into one list.
            ModuleTickRegistry.SinkForOwner = owner => warnings.Add;
            RoundEvents.Subscribe(RoundEvent.EndOfGame, "b", 20, "late", () => ran.Add("late"));
            RoundEvents.Subscribe(RoundEvent.EndOfGame, "a", 0, "early", () => ran.Add("early"));
            RoundEvents.Subscribe(RoundEvent.EndOfGame, "c", 10, "throws", () => throw new InvalidOperationException("boom"));

            // Priorities 0, 10, 20 give early, throws, late; the second raise adds nothing, since
            // EndOfGame stays latched.
            RoundEvents.Raise(RoundEvent.EndOfGame);
            RoundEvents.Raise(RoundEvent.EndOfGame);

            Assert.Equal(new[] { "early", "late" }, ran);
            Assert.Contains(warnings, w => w.Contains("'throws'") && w.Contains("boom"));

            // ShipLeft clears the latch, so EndOfGame reruns early and late, making four entries.
            RoundEvents.Raise(RoundEvent.ShipLeft);
            RoundEvents.Raise(RoundEvent.EndOfGame);
            Assert.Equal(4, ran.Count);
        }

        [Fact]
        public void Subscribe_RefusesDuplicatesAndTornDownOwners()
        {
            Assert.True(RoundEvents.Subscribe(RoundEvent.ShipLeft, null, 0, "x", () => { }));
            // A second "x" on this event is refused.
            Assert.False(RoundEvents.Subscribe(RoundEvent.ShipLeft, "", 5, "x", () => { }));
            ModuleTickRegistry.RegisterTeardown("gone", 0, "t", () => { });
            // Once an owner's teardown has run, it can no longer subscribe.
            ModuleTickRegistry.RunTeardown("gone");
            Assert.False(RoundEvents.Subscribe(RoundEvent.ShipLeft, "gone", 0, "y", () => { }));
        }
    }
}
