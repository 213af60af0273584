/*
 * Declares a sealed MenuCloudException subtype whose constructor forwards a message and an
 * optional inner exception to the base.
 */
using System;

namespace TalriVel.Module.MenuAssistant.Services;

public sealed class MenuCloudVersionConflictException : MenuCloudException
{
    public MenuCloudVersionConflictException(string userMessage, Exception innerException = null)
        : base(userMessage, innerException)
    {
    }
}
