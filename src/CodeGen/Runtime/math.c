#ifndef _WIN32
#define _POSIX_C_SOURCE 200809L
#endif
#include <math.h>

/* BASIC math functions, with the interpreter's results. */
static double rb_math_abs(double x) { return fabs(x); }
static double rb_math_floor(double x) { return floor(x); }
static double rb_math_ceil(double x) { return ceil(x); }
static double rb_math_round(double x) { return round(x); }
static double rb_math_trunc(double x) { return trunc(x); }
static double rb_math_sign(double x) { return x > 0 ? 1.0 : (x < 0 ? -1.0 : 0.0); }
static double rb_math_sqrt(double x) { return sqrt(x); }
static double rb_math_sin(double x) { return sin(x); }
static double rb_math_cos(double x) { return cos(x); }
static double rb_math_tan(double x) { return tan(x); }
static double rb_math_atan(double x) { return atan(x); }
static double rb_math_asin(double x) { return asin(x); }
static double rb_math_acos(double x) { return acos(x); }
static double rb_math_ln(double x) { return log(x); }
static double rb_math_log10(double x) { return log10(x); }
static double rb_math_exp(double x) { return exp(x); }
static double rb_math_power(double x, double y) { return pow(x, y); }
