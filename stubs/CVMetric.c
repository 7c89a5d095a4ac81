/* Stand-in for the imaging SDK's native AQS12 metric library CVMetric: exactly the three entry points that
   Evtetix.Cvb.MetricLib calls. The real library finds the AQS12 target's faces in the range map and solves the
   calibration; this one does a simplified search for a two-level diamond target, whose top face carries points 1-6
   and whose lower step carries points 7-12, and real least-squares fits. topBasePlaneDistance is not needed by this
   simplified search. An image handle points to width, height and number of planes followed by the 16-bit pixels,
   plane after plane; a calibrator handle points to a Calibrator. Each entry point returns 0 or a negative error. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef double Point[3];

typedef struct
{
    int32_t width, height, planes;
    uint16_t pixels[];
} Image;

typedef struct
{
    double matrix[9];
    Point translation;
    int32_t rank;
} Transformation;

/* Sensor (column, row, value) and metric (X, Y, Z) are centred on mean[0..2] and mean[3..5] and scaled by scale[].
   Then (X, Z) = (k0 c + k1 v + k2, k3 c + k4 v + k5) / (k6 c + k7 v + 1), with k6 = k7 = 0 for the affine model 0,
   and Y = k8 r + k9. */
typedef struct
{
    int32_t model;
    double mean[6], scale[6], k[10];
} Calibrator;

/* Least squares of the m x n system A x = b (n <= 8) through its normal equations, by Gauss-Jordan elimination. */
static int lsq(int m, int n, const double *A, const double *b, double *x)
{
    double N[8][9] = { { 0 } };
    for (int i = 0; i < n; i++)
        for (int r = 0; r < m; r++)
        {
            for (int j = 0; j < n; j++)
                N[i][j] += A[r * n + i] * A[r * n + j];
            N[i][n] += A[r * n + i] * b[r];
        }
    for (int i = 0; i < n; i++)
    {
        int p = i;
        for (int r = i + 1; r < n; r++)
            if (fabs(N[r][i]) > fabs(N[p][i]))
                p = r;
        if (fabs(N[p][i]) < 1e-9)
            return -3;
        for (int j = 0; j <= n; j++)
        {
            double t = N[i][j];
            N[i][j] = N[p][j];
            N[p][j] = t;
        }
        for (int r = 0; r < n; r++)
            for (int j = n; j >= i && r != i; j--)
                N[r][j] -= N[r][i] / N[i][i] * N[i][j];
    }
    for (int i = 0; i < n; i++)
        x[i] = N[i][n] / N[i][i];
    return 0;
}

/* Mean and root mean square deviation of each coordinate of 12 points. */
static void normalize(const Point *p, double *mean, double *scale)
{
    for (int j = 0; j < 3; j++)
    {
        double s = 0, q = 0;
        for (int i = 0; i < 12; i++)
            s += p[i][j];
        mean[j] = s / 12;
        for (int i = 0; i < 12; i++)
            q += (p[i][j] - mean[j]) * (p[i][j] - mean[j]);
        scale[j] = q > 0 ? sqrt(q / 12) : 1;
    }
}

static double span(double lo, double hi)
{
    return hi > lo ? hi - lo : 1;
}

/* Finds the sensor point (column, row, value) of each of the 12 points in the ROI of the plane. */
static int search(const Image *image, int32_t plane, int32_t left, int32_t top, int32_t right, int32_t bottom, const Point *points, Point *sensor)
{
    if (!image || plane < 0 || plane >= image->planes || left < 0 || top < 0 || left > right || top > bottom
        || right >= image->width || bottom >= image->height)
        return -1;
    const uint16_t *pixels = image->pixels + (size_t)plane * image->width * image->height;
    int lo = 65536, hi = 0;
    for (int r = top; r <= bottom; r++)
        for (int c = left; c <= right; c++)
        {
            int v = pixels[r * image->width + c];
            if (v && v < lo)
                lo = v;
            if (v > hi)
                hi = v;
        }
    if (hi <= lo)
        return -2;
    for (int face = 0; face < 2; face++)
    {
        const Point *six = points + 6 * face;
        double level = face == 0 ? hi - (hi - lo) / 4.0 : lo + (hi - lo) / 4.0, mean[2] = { 0, 0 };
        double box[4] = { INFINITY, -INFINITY, INFINITY, -INFINITY }, mask[4] = { INFINITY, -INFINITY, INFINITY, -INFINITY };
        for (int i = 0; i < 6; i++)
            for (int j = 0; j < 2; j++)
            {
                mean[j] += six[i][j] / 6;
                box[2 * j] = fmin(box[2 * j], six[i][j]);
                box[2 * j + 1] = fmax(box[2 * j + 1], six[i][j]);
            }
        for (int r = top; r <= bottom; r++)
            for (int c = left; c <= right; c++)
                if (pixels[r * image->width + c] > level)
                {
                    mask[0] = fmin(mask[0], c);
                    mask[1] = fmax(mask[1], c);
                    mask[2] = fmin(mask[2], r);
                    mask[3] = fmax(mask[3], r);
                }
        if (mask[0] > mask[1])
            return -2;
        for (int i = 0; i < 6; i++)
        {
            double dx = (six[i][0] - mean[0]) / span(box[0], box[1]) / span(mask[0], mask[1]);
            double dy = (six[i][1] - mean[1]) / span(box[2], box[3]) / span(mask[2], mask[3]), best = -INFINITY;
            for (int r = top; r <= bottom; r++)
                for (int c = left; c <= right; c++)
                {
                    int v = pixels[r * image->width + c];
                    if (v > level && dx * c + dy * r > best)
                    {
                        best = dx * c + dy * r;
                        sensor[6 * face + i][0] = c;
                        sensor[6 * face + i][1] = r;
                        sensor[6 * face + i][2] = v;
                    }
                }
        }
    }
    return 0;
}

/* Maps a sensor point to metric coordinates; metric may be sensor. */
static void calibrate(const Calibrator *cal, const double *sensor, double *metric)
{
    double n[3];
    for (int j = 0; j < 3; j++)
        n[j] = (sensor[j] - cal->mean[j]) / cal->scale[j];
    double w = cal->k[6] * n[0] + cal->k[7] * n[2] + 1;
    metric[0] = (cal->k[0] * n[0] + cal->k[1] * n[2] + cal->k[2]) / w;
    metric[1] = cal->k[8] * n[1] + cal->k[9];
    metric[2] = (cal->k[3] * n[0] + cal->k[4] * n[2] + cal->k[5]) / w;
    for (int j = 0; j < 3; j++)
        metric[j] = metric[j] * cal->scale[j + 3] + cal->mean[j + 3];
}

int CVMAQS12CreateCalibratorRect(const Image *image, int32_t planeIndex, int32_t left, int32_t top, int32_t right, int32_t bottom,
    const Point *points, double topBasePlaneDistance, int32_t model, Calibrator **calibrator, Point *residuals)
{
    Point sensor[12];
    double A[24 * 8], b[24];
    int n = model ? 8 : 6, res = search(image, planeIndex, left, top, right, bottom, points, sensor);
    *calibrator = NULL;
    if (res < 0)
        return res;
    Calibrator *cal = calloc(1, sizeof *cal);
    cal->model = model;
    normalize(sensor, cal->mean, cal->scale);
    normalize(points, cal->mean + 3, cal->scale + 3);
    /* the homography made linear: (k0 c + k1 v + k2) - X (k6 c + k7 v) = X, and likewise for Z */
    for (int i = 0; i < 24; i++)
    {
        int z = i % 2;
        double c = (sensor[i / 2][0] - cal->mean[0]) / cal->scale[0], v = (sensor[i / 2][2] - cal->mean[2]) / cal->scale[2];
        double t = (points[i / 2][2 * z] - cal->mean[3 + 2 * z]) / cal->scale[3 + 2 * z];
        double row[8] = { z ? 0 : c, z ? 0 : v, !z, z ? c : 0, z ? v : 0, z, -t * c, -t * v };
        memcpy(A + i * n, row, n * sizeof(double));
        b[i] = t;
    }
    res = lsq(24, n, A, b, cal->k);
    for (int i = 0; i < 12; i++)
    {
        A[2 * i] = (sensor[i][1] - cal->mean[1]) / cal->scale[1];
        A[2 * i + 1] = 1;
        b[i] = (points[i][1] - cal->mean[4]) / cal->scale[4];
    }
    if (res < 0 || (res = lsq(12, 2, A, b, cal->k + 8)) < 0)
    {
        free(cal);
        return res;
    }
    for (int i = 0; i < 12 && residuals; i++)
    {
        calibrate(cal, sensor[i], residuals[i]);
        for (int j = 0; j < 3; j++)
            residuals[i][j] = points[i][j] - residuals[i][j];
    }
    *calibrator = cal;
    return 0;
}

int CVMAQS12CalculateExtrinsicMatrixRect(const Image *image, int32_t planeIndex, int32_t left, int32_t top, int32_t right, int32_t bottom,
    const Calibrator *calibrator, const Point *points, double topBasePlaneDistance, Transformation *transformation, Point *residuals)
{
    Point sensor[12];
    double mean[3], scale[3], A[12 * 4], b[12], w[4];
    int res = search(image, planeIndex, left, top, right, bottom, points, sensor);
    if (res < 0)
        return res;
    for (int i = 0; i < 12 && calibrator; i++)
        calibrate(calibrator, sensor[i], sensor[i]);
    normalize(sensor, mean, scale);
    for (int i = 0; i < 12; i++)
        for (int j = 0; j < 4; j++)
            A[4 * i + j] = j < 3 ? (sensor[i][j] - mean[j]) / scale[j] : 1;
    for (int k = 0; k < 3; k++)
    {
        for (int i = 0; i < 12; i++)
            b[i] = points[i][k];
        if ((res = lsq(12, 4, A, b, w)) < 0)
            return res;
        transformation->translation[k] = w[3];
        for (int j = 0; j < 3; j++)
        {
            transformation->matrix[3 * k + j] = w[j] / scale[j];
            transformation->translation[k] -= w[j] / scale[j] * mean[j];
        }
    }
    transformation->rank = 1;
    for (int i = 0; i < 12 && residuals; i++)
        for (int k = 0; k < 3; k++)
        {
            residuals[i][k] = points[i][k] - transformation->translation[k];
            for (int j = 0; j < 3; j++)
                residuals[i][k] -= transformation->matrix[3 * k + j] * sensor[i][j];
        }
    return 0;
}

/* Writes the calibrator's model and coefficients as text; the file name comes as UTF-16. */
int CVMWrite3DCalibratorW(const Calibrator *calibrator, const uint16_t *fileName)
{
    size_t length = 0, n = 0;
    if (!calibrator || !fileName)
        return -1;
    while (fileName[length])
        length++;
    char *name = malloc(3 * length + 1);
    for (size_t i = 0; i < length; i++)
    {
        uint32_t u = fileName[i];
        if (u >= 0xD800 && u < 0xDC00 && fileName[i + 1] >= 0xDC00 && fileName[i + 1] < 0xE000)
            u = 0x10000 + ((u - 0xD800) << 10) + (fileName[++i] - 0xDC00);
        int bytes = u < 0x80 ? 1 : u < 0x800 ? 2 : u < 0x10000 ? 3 : 4;
        name[n++] = (char)(bytes == 1 ? u : (0xF00 >> bytes | u >> 6 * (bytes - 1)));
        for (int k = bytes - 2; k >= 0; k--)
            name[n++] = (char)(0x80 | (u >> 6 * k & 0x3F));
    }
    name[n] = 0;
    FILE *file = fopen(name, "w");
    free(name);
    if (!file)
        return -4;
    fprintf(file, "AQS12 calibrator\nmodel %d\n", calibrator->model);
    const char *names[] = { "mean", "scale", "coefficients" };
    const double *values[] = { calibrator->mean, calibrator->scale, calibrator->k };
    for (int i = 0; i < 3; i++)
    {
        fprintf(file, "%s", names[i]);
        for (int j = 0; j < (i < 2 ? 6 : 10); j++)
            fprintf(file, " %.17g", values[i][j]);
        fprintf(file, "\n");
    }
    return fclose(file) == 0 ? 0 : -4;
}
