#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <math.h>
#include <gsl/gsl_errno.h>
#include <gsl/gsl_sort.h>
#include <gsl/gsl_statistics_double.h>
#include <gsl/gsl_fit.h>
#include <gsl/gsl_multifit.h>
#include <gsl/gsl_interp.h>
#include <gsl/gsl_cdf.h>
#include <gsl/gsl_randist.h>
#include <gsl/gsl_rng.h>
#include <gsl/gsl_poly.h>

/* Statistics through GSL on data sets by handle (1, 2, ...). An empty or unknown data set answers 0.
   STAT_VARIANCE, STAT_STD_DEV, STAT_COVARIANCE(..., sample): divide by n - 1 when sample is non-zero, else by n.
   STAT_QUANTILE(h, q) interpolates linearly between order statistics (q from 0 to 1); STAT_PERCENTILE(h, p) is STAT_QUANTILE(h, p / 100).
   STAT_TRIMMED_MEAN(h, percent) drops percent% of the sorted values from each end.
   STAT_MODE is the most frequent value, the first to appear among equals.
   STAT_SKEWNESS and STAT_KURTOSIS are the population moment ratios m3 / m2^1.5 and m4 / m2^2 - 3 (excess kurtosis).
   STAT_MOVING_AVERAGE(h, window) gives a new data set of the means of each full window of consecutive values.
   STAT_AUTOCORRELATION(h, lag) is sum((x[i] - mean) * (x[i + lag] - mean)) / sum((x[i] - mean)^2).
   STAT_POLY_FIT(hx, hy, degree): least squares polynomial; STAT_POLY_COEFFICIENT(i) multiplies x^i.
   STAT_CURVE_FIT(model$, hx, hy, n): least squares y = sum of n terms c[j] * f_j(x), the model naming f_j: "POLYNOMIAL" x^j, "LOGARITHMIC" (ln x)^j, "FOURIER" 1, sin x, cos x, sin 2x, cos 2x, ...; STAT_CURVE_PARAMETER(j) is c[j].
   STAT_INTERPOLATE(hx, hy, x, n): the value at x through the points sorted by x, n = 0 linear, n = 1 natural cubic spline.
   STAT_T_TEST(h1, h2): two-sample Student's t with pooled variance; STAT_T_TEST_P_VALUE is its two-sided p-value.
   STAT_CHI_SQUARE_TEST(observed, expected): sum((o - e)^2 / e); STAT_CHI_SQUARE_P_VALUE with count - 1 degrees of freedom.
   STAT_PDF(dist, x, a), STAT_CDF(dist, x, a), STAT_PPF(dist, p, a): STAT_NORMAL mean 0 and standard deviation a; STAT_BINOMIAL a trials with success probability 1/2; STAT_POISSON mean a.
   STAT_SAMPLE(dist, a, seed): one draw with parameter a as above; a non-zero seed restarts the generator first.
   STAT_QUADRATIC(a, b, c): the number of real roots of a x^2 + b x + c; STAT_QUADRATIC_ROOT(i) the i-th, smaller first. */
typedef struct { int used; size_t count, capacity; double *values; } RbDataSet;
static RbDataSet *rb_stat_sets = NULL;
static int rb_stat_total = 0;
static double rb_stat_results[3];
static double rb_stat_coefficients[32];
static double rb_stat_p_values[2];
static double rb_stat_roots[2];
static gsl_rng *rb_stat_rng = NULL;
static RbDataSet *rb_stat_at(int h) { gsl_set_error_handler_off(); return h > 0 && h <= rb_stat_total && rb_stat_sets[h - 1].used ? &rb_stat_sets[h - 1] : NULL; }
static RbDataSet *rb_stat_filled(int h) { RbDataSet *d = rb_stat_at(h); return d && d->count ? d : NULL; }
static double *rb_stat_sorted(RbDataSet *d) { double *s = malloc(sizeof(double) * d->count); memcpy(s, d->values, sizeof(double) * d->count); gsl_sort(s, 1, d->count); return s; }
static double rb_stat_data_create(void) { int h = 1; while (h <= rb_stat_total && rb_stat_sets[h - 1].used) h++; if (h > rb_stat_total) { RbDataSet *grown = realloc(rb_stat_sets, sizeof *grown * (size_t)h); if (!grown) return 0; rb_stat_sets = grown; rb_stat_total = h; } memset(&rb_stat_sets[h - 1], 0, sizeof *rb_stat_sets); rb_stat_sets[h - 1].used = 1; return h; }
static double rb_stat_data_add(int h, double x) { RbDataSet *d = rb_stat_at(h); if (!d) return 0; if (d->count == d->capacity) { size_t n = d->capacity ? d->capacity * 2 : 16; double *v = realloc(d->values, sizeof(double) * n); if (!v) return 0; d->values = v; d->capacity = n; } d->values[d->count++] = x; return (double)d->count; }
static double rb_stat_data_count(int h) { RbDataSet *d = rb_stat_at(h); return d ? (double)d->count : 0; }
static double rb_stat_data_get(int h, int i) { RbDataSet *d = rb_stat_at(h); return d && i >= 0 && (size_t)i < d->count ? d->values[i] : 0; }
static double rb_stat_data_clear(int h) { RbDataSet *d = rb_stat_at(h); if (!d) return 0; d->count = 0; return 1; }
static double rb_stat_data_destroy(int h) { RbDataSet *d = rb_stat_at(h); if (!d) return 0; free(d->values); memset(d, 0, sizeof *d); return 1; }
static double rb_stat_mean(int h) { RbDataSet *d = rb_stat_filled(h); return d ? gsl_stats_mean(d->values, 1, d->count) : 0; }
static double rb_stat_quantile(int h, double q) { RbDataSet *d = rb_stat_filled(h); if (!d || q < 0 || q > 1) return 0; double *s = rb_stat_sorted(d), r = gsl_stats_quantile_from_sorted_data(s, 1, d->count, q); free(s); return r; }
static double rb_stat_median(int h) { return rb_stat_quantile(h, 0.5); }
static double rb_stat_percentile(int h, double p) { return rb_stat_quantile(h, p / 100.0); }
static double rb_stat_iqr(int h) { return rb_stat_quantile(h, 0.75) - rb_stat_quantile(h, 0.25); }
static double rb_stat_mode(int h) { RbDataSet *d = rb_stat_filled(h); size_t best = 0, most = 0; for (size_t i = 0; d && i < d->count; i++) { size_t n = 0; for (size_t j = 0; j < d->count; j++) n += d->values[j] == d->values[i]; if (n > most) { most = n; best = i; } } return d ? d->values[best] : 0; }
static double rb_stat_trimmed_mean(int h, double percent) { RbDataSet *d = rb_stat_filled(h); if (!d || percent < 0 || percent > 50) return 0; double *s = rb_stat_sorted(d), r = gsl_stats_trmean_from_sorted_data(percent / 100.0, s, 1, d->count); free(s); return r; }
static double rb_stat_variance(int h, double sample) { RbDataSet *d = rb_stat_filled(h); if (!d || (sample && d->count < 2)) return 0; double v = d->count > 1 ? gsl_stats_variance(d->values, 1, d->count) : 0; return sample ? v : v * (double)(d->count - 1) / (double)d->count; }
static double rb_stat_std_dev(int h, double sample) { return sqrt(rb_stat_variance(h, sample)); }
static double rb_stat_moment(RbDataSet *d, int k) { double m = gsl_stats_mean(d->values, 1, d->count), s = 0; for (size_t i = 0; i < d->count; i++) s += pow(d->values[i] - m, k); return s / (double)d->count; }
static double rb_stat_skewness(int h) { RbDataSet *d = rb_stat_filled(h); double m2 = d ? rb_stat_moment(d, 2) : 0; return m2 > 0 ? rb_stat_moment(d, 3) / pow(m2, 1.5) : 0; }
static double rb_stat_kurtosis(int h) { RbDataSet *d = rb_stat_filled(h); double m2 = d ? rb_stat_moment(d, 2) : 0; return m2 > 0 ? rb_stat_moment(d, 4) / (m2 * m2) - 3 : 0; }
static double rb_stat_moving_average(int h, int window) { RbDataSet *d = rb_stat_at(h); if (!d || window < 1) return 0; int r = (int)rb_stat_data_create(); d = rb_stat_at(h); for (size_t i = 0; r && i + (size_t)window <= d->count; i++) { rb_stat_data_add(r, gsl_stats_mean(d->values + i, 1, (size_t)window)); d = rb_stat_at(h); } return r; }
static double rb_stat_autocorrelation(int h, int lag) { RbDataSet *d = rb_stat_filled(h); if (!d || lag < 0 || (size_t)lag >= d->count) return 0; double m = gsl_stats_mean(d->values, 1, d->count), num = 0, den = 0; for (size_t i = 0; i < d->count; i++) { den += (d->values[i] - m) * (d->values[i] - m); if (i + (size_t)lag < d->count) num += (d->values[i] - m) * (d->values[i + lag] - m); } return den > 0 ? num / den : 0; }
static size_t rb_stat_pair(int hx, int hy, RbDataSet **x, RbDataSet **y) { *x = rb_stat_filled(hx); *y = rb_stat_filled(hy); return *x && *y ? ((*x)->count < (*y)->count ? (*x)->count : (*y)->count) : 0; }
static double rb_stat_covariance(int hx, int hy, double sample) { RbDataSet *x, *y; size_t n = rb_stat_pair(hx, hy, &x, &y); if (n < 2) return 0; double c = gsl_stats_covariance(x->values, 1, y->values, 1, n); return sample ? c : c * (double)(n - 1) / (double)n; }
static double rb_stat_pearson(int hx, int hy) { RbDataSet *x, *y; size_t n = rb_stat_pair(hx, hy, &x, &y); return n < 2 ? 0 : gsl_stats_correlation(x->values, 1, y->values, 1, n); }
static double rb_stat_spearman(int hx, int hy) { RbDataSet *x, *y; size_t n = rb_stat_pair(hx, hy, &x, &y); if (n < 2) return 0; double *work = malloc(sizeof(double) * 2 * n), r = gsl_stats_spearman(x->values, 1, y->values, 1, n, work); free(work); return r; }
static double rb_stat_linear_regression(int hx, int hy) { RbDataSet *x, *y; size_t n = rb_stat_pair(hx, hy, &x, &y); double c0, c1, v00, v01, v11, ss; if (n < 2 || gsl_fit_linear(x->values, 1, y->values, 1, n, &c0, &c1, &v00, &v01, &v11, &ss)) return 0; double tss = gsl_stats_tss(y->values, 1, n); rb_stat_results[0] = c1; rb_stat_results[1] = c0; rb_stat_results[2] = tss > 0 ? 1 - ss / tss : 1; return 1; }
static double rb_stat_regression_slope(void) { return rb_stat_results[0]; }
static double rb_stat_regression_intercept(void) { return rb_stat_results[1]; }
static double rb_stat_regression_r_squared(void) { return rb_stat_results[2]; }
static double rb_stat_basis(const char *model, int j, double x) { if (!strcmp(model, "LOGARITHMIC")) return pow(log(x), j); if (!strcmp(model, "FOURIER")) return j == 0 ? 1 : (j % 2 ? sin((j + 1) / 2 * x) : cos(j / 2 * x)); return pow(x, j); }
static double rb_stat_least_squares(const char *model, int hx, int hy, int terms) { RbDataSet *x, *y; size_t n = rb_stat_pair(hx, hy, &x, &y); char name[16] = ""; for (int i = 0; model && model[i] && i < 15; i++) name[i] = (char)toupper((unsigned char)model[i]); if (terms < 1 || terms > 32 || n < (size_t)terms || (strcmp(name, "POLYNOMIAL") && strcmp(name, "LOGARITHMIC") && strcmp(name, "FOURIER"))) return 0; gsl_matrix *a = gsl_matrix_alloc(n, (size_t)terms), *cov = gsl_matrix_alloc((size_t)terms, (size_t)terms); gsl_vector_view b = gsl_vector_view_array(y->values, n); gsl_vector *c = gsl_vector_alloc((size_t)terms); gsl_multifit_linear_workspace *w = gsl_multifit_linear_alloc(n, (size_t)terms); double chisq; for (size_t i = 0; i < n; i++) for (int j = 0; j < terms; j++) gsl_matrix_set(a, i, (size_t)j, rb_stat_basis(name, j, x->values[i])); int failed = gsl_multifit_linear(a, &b.vector, c, cov, &chisq, w); memset(rb_stat_coefficients, 0, sizeof rb_stat_coefficients); for (int j = 0; !failed && j < terms; j++) rb_stat_coefficients[j] = gsl_vector_get(c, (size_t)j); gsl_multifit_linear_free(w); gsl_vector_free(c); gsl_matrix_free(cov); gsl_matrix_free(a); return failed ? 0 : 1; }
static double rb_stat_poly_fit(int hx, int hy, int degree) { return rb_stat_least_squares("POLYNOMIAL", hx, hy, degree + 1); }
static double rb_stat_poly_coefficient(int i) { return i >= 0 && i < 32 ? rb_stat_coefficients[i] : 0; }
static double rb_stat_curve_fit(const char *model, int hx, int hy, int n) { return rb_stat_least_squares(model, hx, hy, n); }
static double rb_stat_curve_parameter(int i) { return rb_stat_poly_coefficient(i); }
static double rb_stat_interpolate(int hx, int hy, double at, int method) { RbDataSet *x, *y; size_t n = rb_stat_pair(hx, hy, &x, &y); const gsl_interp_type *type = method == 1 ? gsl_interp_cspline : gsl_interp_linear; if (n < gsl_interp_type_min_size(type)) return 0; double *xs = malloc(sizeof(double) * n), *ys = malloc(sizeof(double) * n), r = 0; size_t *order = malloc(sizeof(size_t) * n); gsl_sort_index(order, x->values, 1, n); for (size_t i = 0; i < n; i++) { xs[i] = x->values[order[i]]; ys[i] = y->values[order[i]]; } gsl_interp *in = gsl_interp_alloc(type, n); gsl_interp_accel *acc = gsl_interp_accel_alloc(); if (!gsl_interp_init(in, xs, ys, n) && gsl_interp_eval_e(in, xs, ys, at, acc, &r)) r = 0; gsl_interp_accel_free(acc); gsl_interp_free(in); free(order); free(xs); free(ys); return r; }
static double rb_stat_t_test(int h1, int h2) { RbDataSet *a = rb_stat_filled(h1), *b = rb_stat_filled(h2); if (!a || !b || a->count + b->count < 3) return 0; double df = (double)(a->count + b->count - 2), pooled = (gsl_stats_tss(a->values, 1, a->count) + gsl_stats_tss(b->values, 1, b->count)) / df, t = (gsl_stats_mean(a->values, 1, a->count) - gsl_stats_mean(b->values, 1, b->count)) / sqrt(pooled * (1.0 / a->count + 1.0 / b->count)); rb_stat_p_values[0] = 2 * gsl_cdf_tdist_Q(fabs(t), df); return t; }
static double rb_stat_t_test_p_value(void) { return rb_stat_p_values[0]; }
static double rb_stat_chi_square_test(int ho, int he) { RbDataSet *o, *e; size_t n = rb_stat_pair(ho, he, &o, &e); double chi = 0; if (n < 2) return 0; for (size_t i = 0; i < n; i++) chi += (o->values[i] - e->values[i]) * (o->values[i] - e->values[i]) / e->values[i]; rb_stat_p_values[1] = gsl_cdf_chisq_Q(chi, (double)(n - 1)); return chi; }
static double rb_stat_chi_square_p_value(void) { return rb_stat_p_values[1]; }
static double rb_stat_pdf(int dist, double x, double a) { gsl_set_error_handler_off(); if (dist == 1) return gsl_ran_gaussian_pdf(x, a); if (x < 0 || x != floor(x)) return 0; if (dist == 2) return gsl_ran_binomial_pdf((unsigned)x, 0.5, (unsigned)a); return dist == 3 ? gsl_ran_poisson_pdf((unsigned)x, a) : 0; }
static double rb_stat_cdf(int dist, double x, double a) { gsl_set_error_handler_off(); if (dist == 1) return gsl_cdf_gaussian_P(x, a); if (x < 0) return 0; if (dist == 2) return gsl_cdf_binomial_P((unsigned)floor(x), 0.5, (unsigned)a); return dist == 3 ? gsl_cdf_poisson_P((unsigned)floor(x), a) : 0; }
static double rb_stat_ppf(int dist, double p, double a) { gsl_set_error_handler_off(); if (dist == 1) return gsl_cdf_gaussian_Pinv(p, a); if ((dist != 2 && dist != 3) || p < 0 || p > 1) return 0; double k = 0; while (rb_stat_cdf(dist, k, a) < p && (dist == 3 || k < a)) k++; return k; }
static double rb_stat_sample(int dist, double a, double seed) { if (!rb_stat_rng) rb_stat_rng = gsl_rng_alloc(gsl_rng_mt19937); if (seed) gsl_rng_set(rb_stat_rng, (unsigned long)seed); if (dist == 1) return gsl_ran_gaussian(rb_stat_rng, a); if (dist == 2) return gsl_ran_binomial(rb_stat_rng, 0.5, (unsigned)a); return dist == 3 ? gsl_ran_poisson(rb_stat_rng, a) : 0; }
static double rb_stat_quadratic(double a, double b, double c) { rb_stat_roots[0] = rb_stat_roots[1] = 0; return gsl_poly_solve_quadratic(a, b, c, &rb_stat_roots[0], &rb_stat_roots[1]); }
static double rb_stat_quadratic_root(int i) { return i >= 0 && i < 2 ? rb_stat_roots[i] : 0; }
