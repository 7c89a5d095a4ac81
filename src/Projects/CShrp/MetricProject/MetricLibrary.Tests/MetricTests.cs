using System;
using Cvb;
using Xunit;
using static Cvb.Core3D;

namespace MetricLibrary.Tests
{
    public class MetricTests
    {
        [Fact]
        public void WrongNumberOfPointsIsRefused()
        {
            var image = Image.CreateRange16Image(2, 2, new UInt16[4]);
            foreach (var points in new[] { new PointD[11], null })
            {
                Assert.Equal(Error.CVC_ERROR(2), Metric.AQS12CreateCalibrator(image, 0, points, 60, Metric.IntrinsicCorrectionModel.XZHomography, out SharedCalibrator calibrator));
                Assert.Null(calibrator);
                Assert.Equal(Error.CVC_ERROR(2), Metric.AQS12CalculateExtrinsicMatrix(image, 0, points, 60, out Transformation transformation));
            }
        }
    }
}
