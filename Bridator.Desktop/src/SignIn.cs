/*
 * Holds a sign-in attempt's ID, PIN, expiry and interval values.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;

namespace Bridator.Desktop;

internal sealed record SignIn(Guid Id, string Pin, int ExpiresIn, int Interval);
