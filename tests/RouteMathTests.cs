using System.Collections.Generic;
using Glissade3D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Glissade3D.Tests
{
    public class RouteMathTests
    {
        [Fact]
        public void GateCountFollowsSpacingAndClampsAtTheHardLimit()
        {
            Route route = new Route { MinDistance = 250f, MaxDistance = 10000f, Spacing = 500f };
            Assert.Equal(21, RouteMath.GateCount(route));
            route.Spacing = 10f;
            Assert.Equal(977, RouteMath.RequestedGateCount(route));
            Assert.Equal(RouteMath.MaxGates, RouteMath.GateCount(route));
            route.MaxDistance = float.MaxValue;
            route.Spacing = 0f;
            Assert.Equal(int.MaxValue, RouteMath.RequestedGateCount(route));
            route.MaxDistance = 100f;
            Assert.Equal(1, RouteMath.GateCount(route));
            route.MaxDistance = float.NaN;
            Assert.Equal(1, RouteMath.GateCount(route));
            Assert.Equal(0, RouteMath.GateCount(null));
        }
    }
}
