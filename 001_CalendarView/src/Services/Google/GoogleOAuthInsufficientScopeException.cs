/*
 * A sealed exception type that only passes its message to the base Exception and adds no state of
 * its own.
 */
using Google.Apis.Calendar.v3;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using System;
using Common.Helpers;

namespace CalendarView.Services.Google
{
    public sealed class GoogleOAuthInsufficientScopeException : Exception
    {
        public GoogleOAuthInsufficientScopeException(string message) : base(message) { }
    }
}
