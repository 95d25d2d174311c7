/*
 * Checks that the Status text of a HealthCheckResult changes once warnings are counted, changes
 * again once an error is counted, and then shows the error count.
 */
using System;
using System.IO;
using AirRadioDemo.Services;
using Xunit;

namespace AirRadioDemo.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void HealthStatusFollowsTheCounts()
        {
            HealthCheckResult result = new HealthCheckResult();
            string green = result.Status;
            result.Warnings = 2;
            string orange = result.Status;
            result.Errors = 1;
            Assert.NotEqual(green, orange);
            Assert.NotEqual(orange, result.Status);
            Assert.Contains("1", result.Status);
        }
    }
}
