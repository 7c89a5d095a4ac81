using static Cvb.Core3D;
using System;

namespace Cvb
{
    /// <summary>
    /// Provides metric calibration functionality using <see cref="Core3D.CALIBRATOR"/>.
    /// </summary>
    public static class Metric 
    {
        public enum IntrinsicCorrectionModel
        {
            /// <summary>
            /// This value is cast to Int32 and handed to the native library as is, so the numeric
            /// value must stay fixed.
            /// </summary>
            XZHomography = 1
        }

        /// <summary>
        /// Creates a new <see cref="Core3D.CALIBRATOR"/> from 12 measured 3D points and saves it for further calculations in <see cref="AQS12CalculateExtrinsicMatrix"/>.
        /// </summary>
        /// <param name="rangeMapImage">Range image to calibrate, a <see cref="Image.PIXEL_FORMAT.Range16"/> image.</param>
        /// <param name="planeIndex">Unique plane index to identify the source plane in the input image. This index will be burned into the output image.</param>
        /// <param name="points">Array of 12 measured 3D points.</param>
        /// <param name="topBasePlaneDistance">The expected distance of the top plane from the base plane </param>
        /// <param name="model">Correction model to use: <param name="model"/> != 0 will correct intrinsic parameters.</param>
        /// <param name="calibrator">The resulting created calibrator.</param>
        /// <returns>0 or error values smaller 0.</returns>
        public static Int32 AQS12CreateCalibrator(Image.IMG rangeMapImage, Int32 planeIndex, PointD[] points, Double topBasePlaneDistance, IntrinsicCorrectionModel model, out SharedCalibrator calibrator)
        {
            // A SharedCalibrator is created only for a non-negative result. On error the caller
            // gets null together with the negative code.
            var res = AQS12CreateCalibrator(rangeMapImage, planeIndex, points, topBasePlaneDistance, model, out CALIBRATOR calib);
            if (res < 0)
                calibrator = null;
            else
                calibrator = new SharedCalibrator(calib, false);
            return res;
        }

        /// <inheritdoc cref="AQS12CreateCalibrator(Image.IMG, int, PointD[], double, IntrinsicCorrectionModel, out SharedCalibrator)"/>
        public static Int32 AQS12CreateCalibrator(Image.IMG rangeMapImage, Int32 planeIndex, PointD[] points, Double topBasePlaneDistance, IntrinsicCorrectionModel model, out Core3D.CALIBRATOR calibrator)
        {
            // The rectangle bounds are inclusive, so the whole image runs from 0 to size minus 1.
            // For example, a 640x480 image gives 0, 0, 639, 479.
            return AQS12CreateCalibrator(rangeMapImage, planeIndex, 0, 0, Image.ImageWidth(rangeMapImage)-1,Image.ImageHeight(rangeMapImage)-1, points, topBasePlaneDistance, model, out calibrator);
        }

        /// <inheritdoc cref="AQS12CreateCalibrator(Image.IMG, int, PointD[], double, IntrinsicCorrectionModel, out SharedCalibrator)"/>
        public static Int32 AQS12CreateCalibrator(Image.IMG rangeMapImage, Int32 planeIndex, PointD[] points, Double topBasePlaneDistance, IntrinsicCorrectionModel model, out SharedCalibrator calibrator, out PointD[] residuals)
        {
            // Wrapping happens only on success. On failure the residual array is still returned,
            // but the calibrator is null.
            var res = AQS12CreateCalibrator(rangeMapImage, planeIndex, points, topBasePlaneDistance, model, out CALIBRATOR calib, out residuals);
            if (res < 0)
                calibrator = null;
            else
                calibrator = new SharedCalibrator(calib, false);
            return res;
        }

        /// <inheritdoc cref="AQS12CreateCalibrator(Image.IMG, int, PointD[], double, IntrinsicCorrectionModel, out SharedCalibrator)"/>
        public static Int32 AQS12CreateCalibrator(Image.IMG rangeMapImage, Int32 planeIndex, PointD[] points, Double topBasePlaneDistance, IntrinsicCorrectionModel model, out Core3D.CALIBRATOR calibrator,
            out PointD[] residuals)
        {
            // The bounds are inclusive and cover the full image, as in the overload without
            // residuals.
            return AQS12CreateCalibrator(rangeMapImage, planeIndex, 0, 0, Image.ImageWidth(rangeMapImage)-1, Image.ImageHeight(rangeMapImage)-1, points, topBasePlaneDistance, model, out calibrator, out residuals);
        }


        /// <inheritdoc cref="AQS12CreateCalibrator(Image.IMG, int, PointD[], double, IntrinsicCorrectionModel, out SharedCalibrator)"/>
        public static Int32 AQS12CreateCalibrator(Image.IMG rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom, PointD[] points, Double topBasePlaneDistance, IntrinsicCorrectionModel model, out SharedCalibrator calibrator)
        {
            var res = AQS12CreateCalibrator(rangeMapImage, planeIndex, left, top, right, bottom, points, topBasePlaneDistance, model, out CALIBRATOR calib);
            if (res < 0)
                calibrator = null;
            else
                calibrator = new SharedCalibrator(calib, false);
            return res;
        }

        /// <inheritdoc cref="AQS12CreateCalibrator(Image.IMG, int, PointD[], double, IntrinsicCorrectionModel, out SharedCalibrator)"/>
        public static Int32 AQS12CreateCalibrator(Image.IMG rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom, PointD[] points, Double topBasePlaneDistance, IntrinsicCorrectionModel model, out Core3D.CALIBRATOR calibrator)
        {
            // A zero residual pointer asks the native call not to report residuals, so no buffer
            // is allocated.
            return AQS12CreateCalibrator(rangeMapImage, planeIndex, left, top, right, bottom, points, topBasePlaneDistance, model, out calibrator, IntPtr.Zero);
        }

        /// <inheritdoc cref="AQS12CreateCalibrator(Image.IMG, int, PointD[], double, IntrinsicCorrectionModel, out SharedCalibrator)"/>
        public static Int32 AQS12CreateCalibrator(Image.IMG rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom, PointD[] points, Double topBasePlaneDistance, IntrinsicCorrectionModel model, out SharedCalibrator calibrator, out PointD[] residuals)
        {
            var res = AQS12CreateCalibrator(rangeMapImage, planeIndex, left, top, right, bottom, points, topBasePlaneDistance, model, out CALIBRATOR calib, out residuals);
            if (res < 0)
                calibrator = null;
            else
                calibrator = new SharedCalibrator(calib, false);
            return res;
        }

        /// <inheritdoc cref="AQS12CreateCalibrator(Image.IMG, int, PointD[], double, IntrinsicCorrectionModel, out SharedCalibrator)"/>
        public static unsafe Int32 AQS12CreateCalibrator(Image.IMG rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom, PointD[] points, Double topBasePlaneDistance, IntrinsicCorrectionModel model, out Core3D.CALIBRATOR calibrator,
            out PointD[] residuals)
        {
            // The native side writes one residual for each of the 12 input points into this
            // buffer, so its length must match the point count checked before the native call.
            residuals = new PointD[12];
            // Pinning keeps the array from moving while native code writes through the raw
            // pointer. The pointer is taken from the X field of the first element and covers the
            // whole contiguous array.
            fixed (Double* rs = &residuals[0].X)
            {
                // The return sits inside the fixed block, so the pin lasts until the native call
                // has finished writing residuals.
                return AQS12CreateCalibrator(rangeMapImage, planeIndex, left, top, right, bottom, points, topBasePlaneDistance, model, out calibrator, (IntPtr)rs);
            }
        }

        /// <summary>
        /// Calculates the final extrinsic transformation matrix from previously created <see cref="CALIBRATOR"/>.
        /// </summary>
        /// <param name="rangeMapImage">The range image to calculate the extrinsic matrix for. It should be the same size as the initial image used to create the correction values in <see cref="AQS12CreateCalibrator(Image.IMG,Int32,PointD[],Double,IntrinsicCorrectionModel,out SharedCalibrator)"/> unless a global ROI is used.</param>
        /// <param name="planeIndex">The plane index of the required plane, must be a plane from the initial image used in <see cref="AQS12CreateCalibrator(Image.IMG, Int32, PointD[], Double, IntrinsicCorrectionModel, out SharedCalibrator)"/>.</param>
        /// <param name="points">The 12 measured 3D points.</param>
        /// <param name="topBasePlaneDistance">The expected distance of the top plane from the base plane.</param>
        /// <param name="extrinsicTransformation">The resulting extrinsic transformation.</param>
        /// <returns>0 on success, otherwise &lt; 0.</returns>
        public static Int32 AQS12CalculateExtrinsicMatrix(Image.IMG rangeMapImage, Int32 planeIndex, PointD[] points, Double topBasePlaneDistance,
            out Transformation extrinsicTransformation)
        {
            // The calibrator is null here, so it reaches the native call as a zero handle.
            return AQS12CalculateExtrinsicMatrix(rangeMapImage, planeIndex, null, points, topBasePlaneDistance, out extrinsicTransformation);
        }

        /// <inheritdoc cref="AQS12CalculateExtrinsicMatrix(Image.IMG, Int32, Core3D.PointD[], Double, out Core3D.Transformation)"/>
        public static Int32 AQS12CalculateExtrinsicMatrix(Image.IMG rangeMapImage, Int32 planeIndex, CALIBRATOR calibrator, PointD[] points, Double topBasePlaneDistance,
            out Transformation extrinsicTransformation)
        {
            // The rectangle is the full image with inclusive bounds: width - 1 and height - 1.
            return AQS12CalculateExtrinsicMatrix(rangeMapImage, planeIndex, 0, 0, Image.ImageWidth(rangeMapImage) - 1, Image.ImageHeight(rangeMapImage) - 1, calibrator, points, topBasePlaneDistance, out extrinsicTransformation);
        }

        /// <summary>
        /// Calculates the final extrinsic transformation matrix from previously created <see cref="CALIBRATOR"/> and calculates residuals of measured points and
        /// reconstructed points from the resulting extrinsic matrix.
        /// The residuals are calculated by projecting the measured points according to the calculated extrinsic matrix using a 2D transformation of the 3D points (X and Z)
        /// instead of 3D projection.
        /// </summary>
        /// <param name="rangeMapImage">The range image to calculate the extrinsic matrix for. It should be the same size as the initial image used to create the correction values in <see cref="AQS12CreateCalibrator(Image.IMG,Int32,PointD[],Double,IntrinsicCorrectionModel,out SharedCalibrator)"/> unless a global ROI is used.</param>
        /// <param name="planeIndex">The plane index of the required plane, must be a plane from the initial image used in <see cref="AQS12CreateCalibrator(Image.IMG, Int32, PointD[], Double, IntrinsicCorrectionModel, out SharedCalibrator)"/>.</param>
        /// <param name="points">The 12 measured 3D points.</param>
        /// <param name="topBasePlaneDistance">The expected distance of the top plane from the base plane.</param>
        /// <param name="extrinsicTransformation">The resulting extrinsic transformation.</param>
        /// <param name="residuals">Array of 12 points of type <see cref="PointD"/> with the differences of the measured and projected points.</param>
        /// <returns>0 on success, otherwise &lt; 0.</returns>
        public static Int32 AQS12CalculateExtrinsicMatrix(Image.IMG rangeMapImage, Int32 planeIndex, PointD[] points, Double topBasePlaneDistance, out Transformation extrinsicTransformation, out PointD[] residuals)
        {
           // A null calibrator travels down to the native call as a zero handle.
           return AQS12CalculateExtrinsicMatrix(rangeMapImage, planeIndex, null, points, topBasePlaneDistance, out extrinsicTransformation, out residuals);
        }

        /// <inheritdoc cref="AQS12CalculateExtrinsicMatrix(Image.IMG, Int32, Core3D.PointD[], Double, out Core3D.Transformation, out Core3D.PointD[])"/>
        public static Int32 AQS12CalculateExtrinsicMatrix(Image.IMG rangeMapImage, Int32 planeIndex, CALIBRATOR calibrator, PointD[] points, Double topBasePlaneDistance, out Transformation extrinsicTransformation, out PointD[] residuals)
        {
            // The full image bounds are inclusive, matching the calibrator creation overloads.
            return AQS12CalculateExtrinsicMatrix(rangeMapImage, planeIndex, 0, 0, Image.ImageWidth(rangeMapImage) - 1, Image.ImageHeight(rangeMapImage) - 1, calibrator, points, topBasePlaneDistance, out extrinsicTransformation, out residuals);
        }

        /// <inheritdoc cref="AQS12CalculateExtrinsicMatrix(Image.IMG, Int32, Int32, Int32, Int32, Int32, Core3D.CALIBRATOR, Core3D.PointD[], Double, out Core3D.Transformation)"/>
        public static Int32 AQS12CalculateExtrinsicMatrix(Image.IMG rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom, PointD[] points, Double topBasePlaneDistance,
            out Transformation extrinsicTransformation)
        {
            // The calibrator is null and becomes a zero handle at the native boundary.
            return AQS12CalculateExtrinsicMatrix(rangeMapImage, planeIndex, left, top, right, bottom, null, points, topBasePlaneDistance, out extrinsicTransformation);
        }

        /// <summary>
        /// Calculates the final extrinsic transformation matrix from previously created <see cref="CALIBRATOR"/>.
        /// Allows the source image to have a ROI or a different size applied on the calibration image.
        /// </summary>
        /// <param name="rangeMapImage">The range image to calculate the extrinsic matrix for.</param>
        /// <param name="planeIndex">The plane index of the required plane, must be a plane from the initial image used in <see cref="AQS12CreateCalibrator(Image.IMG, Int32, PointD[], Double, IntrinsicCorrectionModel, out SharedCalibrator)"/>.</param>
        /// <param name="calibrator">The calibrator to use.</param>
        /// <param name="points">The 12 measured 3D points.</param>
        /// <param name="topBasePlaneDistance">The expected distance of the top plane from the base plane.</param>
        /// <param name="extrinsicTransformation">The resulting extrinsic transformation.</param>
        /// <returns>0 on success, otherwise &lt; 0.</returns>
        public static Int32 AQS12CalculateExtrinsicMatrix(Image.IMG rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom,
            CALIBRATOR calibrator, PointD[] points, Double topBasePlaneDistance, out Transformation extrinsicTransformation)
        {
            // A zero pointer here means no residuals are written back.
            return AQS12CalculateExtrinsicMatrix(rangeMapImage, planeIndex, left, top, right, bottom, calibrator, points, topBasePlaneDistance, out extrinsicTransformation, IntPtr.Zero);
        }

        /// <inheritdoc cref="AQS12CalculateExtrinsicMatrix(Image.IMG, Int32, Int32, Int32, Int32, Int32, Core3D.PointD[], Double, out Core3D.Transformation)"/>
        public static Int32 AQS12CalculateExtrinsicMatrix(Image.IMG rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom, PointD[] points, Double topBasePlaneDistance,
            out Transformation extrinsicTransformation, out PointD[] residuals)
        {
            // A null calibrator is passed on and becomes a zero handle at the native call.
            return AQS12CalculateExtrinsicMatrix(rangeMapImage, planeIndex, left, top, right, bottom, null, points, topBasePlaneDistance, out extrinsicTransformation, out residuals);
        }


        /// <inheritdoc cref="AQS12CalculateExtrinsicMatrix(Image.IMG, Int32, Int32, Int32, Int32, Int32, Core3D.CALIBRATOR, Core3D.PointD[], Double, out Core3D.Transformation)"/>
        public static unsafe Int32 AQS12CalculateExtrinsicMatrix(Image.IMG rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom,
            CALIBRATOR calibrator, PointD[] points, Double topBasePlaneDistance, out Transformation extrinsicTransformation, out PointD[] residuals)
        {
            // The buffer holds one residual for each of the 12 measured points and is filled by
            // native code through the pinned pointer below.
            residuals = new PointD[12];
            fixed (Double* rs = &residuals[0].X)
            {
                // Returning inside the fixed block keeps the buffer pinned for the whole native
                // call.
                return AQS12CalculateExtrinsicMatrix(rangeMapImage, planeIndex, left, top, right, bottom, calibrator, points, topBasePlaneDistance, out extrinsicTransformation, (IntPtr) rs);
            }
        }

        private static Int32 AQS12CreateCalibrator(Image.IMG rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom, PointD[] points, Double topBasePlaneDistance, IntrinsicCorrectionModel model, out CALIBRATOR calibrator, IntPtr residuals)
        {
            // Every public overload passes through this check. A null array or any length other
            // than 12 fails here with error code 2 before native code is reached.
            if (points == null || points.Length != 12)
            {
                calibrator = default;
                return Error.CVC_ERROR(2);
            }

            // The rectangle entry point is used in all cases. Overloads without a rectangle pass
            // the full image bounds instead.
            var res = Evtetix.Cvb.MetricLib.AQS12CreateCalibrator((IntPtr)(Image.OBJ)rangeMapImage, planeIndex, left, top, right, bottom, points, topBasePlaneDistance, (Int32)model, out IntPtr cal, residuals);
            // On failure the out handle is left as default, so no CALIBRATOR wraps an invalid
            // native pointer.
            if (res < 0)
                calibrator = default;
            else
                calibrator = new CALIBRATOR(cal);
            // The native result code is passed through unchanged, with negative values meaning
            // failure.
            return res;
        }

        private static Int32 AQS12CalculateExtrinsicMatrix(Image.IMG rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom, CALIBRATOR calibrator, PointD[] points, Double topBasePlaneDistance,
            out Transformation extrinsicTransformation, IntPtr residuals)
        {
            // Same rule as for creation: exactly 12 points are required, otherwise error code 2 is
            // returned and native code is never reached.
            if (points == null || points.Length != 12)
            {
                extrinsicTransformation = default;
                return Error.CVC_ERROR(2);
            }

            // A null calibrator is sent to the native side as a zero handle, so the overloads
            // without a calibrator argument reach the library with no calibrator object. The cast
            // through Image.OBJ turns the calibrator into the raw handle the import expects.
            var res = Evtetix.Cvb.MetricLib.AQS12CalculateExtrinsicMatrix((IntPtr)(Image.OBJ)rangeMapImage, planeIndex, left, top, right, bottom, (IntPtr)(Image.OBJ)(calibrator ?? (CALIBRATOR)IntPtr.Zero), points, topBasePlaneDistance, out extrinsicTransformation, residuals);
            // The reshaping runs only on success. On failure the transformation is passed back
            // exactly as the native call filled it.
            if (res >= 0)
            {
                // scrub matrix
                double[] matrix = (double[]) extrinsicTransformation.Matrix;
                double[,] newmatrix = new double[3,3];
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        newmatrix[i,j] = matrix[i * 3 + j];
                    }
                }

                // Callers receive a 3 by 3 array in Matrix, not the flat nine-element form.
                extrinsicTransformation.Matrix = newmatrix;
            }

            // On success the extrinsic matrix has already been reshaped. The native code is
            // returned as is.
            return res;
        }

        /// <summary>
        /// Writes a <see cref="CALIBRATOR"/> to a file for later usage with <see cref="AQS12CreateCalibrator"/> to create an equivalent calibrator.
        /// </summary>
        /// <param name="calibrator">The calibrator to save.</param>
        /// <param name="fileName">The filename to write to.</param>
        /// <returns>0 on success, otherwise &lt; 0.</returns>
        public static Int32 Write3DCalibrator(Core3D.CALIBRATOR calibrator, String fileName) 
            => Evtetix.Cvb.MetricLib.Write3DCalibrator((IntPtr)(Image.OBJ)calibrator, fileName);
    }
}

namespace Evtetix.Cvb
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// This attribute skips the managed security stack walk on each call into the native library.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static class MetricLib
    {
        /// <summary>
        /// Every import in this class binds to this library name at first call. Renaming it affects
        /// all entry points at once.
        /// </summary>
        public const String METRICLIB = "CVMetric";

        [DllImport(METRICLIB, EntryPoint = "CVMAQS12CreateFaceSegmentationImage")]
        public static extern Int32 AQS12CreateFaceSegmentationImage(IntPtr rangeMapImage, Int32 planeIndex, out IntPtr labelImage);

        [DllImport(METRICLIB, EntryPoint = "CVMAQS12CreateFaceSegmentationImageRect")]
        public static extern Int32 AQS12CreateFaceSegmentationImage(IntPtr rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom, out IntPtr labelImage);


        /// <summary>
        /// This entry point has no rectangle arguments. The calibrator creation wrappers always
        /// call the Rect variant.
        /// </summary>
        [DllImport(METRICLIB, EntryPoint = "CVMAQS12CreateCalibrator")]
        public static extern Int32 AQS12CreateCalibrator(IntPtr rangeMapImage, Int32 planeIndex, global::Cvb.Core3D.PointD[] points, Double topBasePlaneDistance, Int32 model, out IntPtr calibrator, IntPtr residuals);

        [DllImport(METRICLIB, EntryPoint = "CVMAQS12CreateCalibratorRect")]
        public static extern Int32 AQS12CreateCalibrator(IntPtr rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom, global::Cvb.Core3D.PointD[] points, Double topBasePlaneDistance, Int32 model, out IntPtr calibrator, IntPtr residuals);

        /// <summary>
        /// This is the variant without a rectangle. The extrinsic wrappers always go through the
        /// Rect form with explicit bounds.
        /// </summary>
        [DllImport(METRICLIB, EntryPoint = "CVMAQS12CalculateExtrinsicMatrix")]
        public static extern Int32 AQS12CalculateExtrinsicMatrix(IntPtr rangeMapImage, Int32 planeIndex, IntPtr calibrator, global::Cvb.Core3D.PointD[] points, Double topBasePlaneDistance, out global::Cvb.Core3D.Transformation extrinsicTransformation, IntPtr residuals);

        [DllImport(METRICLIB, EntryPoint = "CVMAQS12CalculateExtrinsicMatrixRect")]
        public static extern Int32 AQS12CalculateExtrinsicMatrix(IntPtr rangeMapImage, Int32 planeIndex, Int32 left, Int32 top, Int32 right, Int32 bottom, IntPtr calibrator, global::Cvb.Core3D.PointD[] points, Double topBasePlaneDistance, out global::Cvb.Core3D.Transformation extrinsicTransformation, IntPtr residuals);


        /// <summary>
        /// The W entry point takes a wide string, matched by LPWStr marshaling of the file name as
        /// UTF-16.
        /// </summary>
        [DllImport(METRICLIB, EntryPoint = "CVMWrite3DCalibratorW")]
        public static extern Int32 Write3DCalibrator(IntPtr calibrator, [MarshalAs(UnmanagedType.LPWStr)] String fileName);
    }
}
