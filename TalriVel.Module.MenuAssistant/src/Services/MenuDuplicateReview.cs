/*
 * Immutable record noting when, and from which device, a signature was reviewed.
 */
using System;

namespace TalriVel.Module.MenuAssistant.Services;

public sealed record MenuDuplicateReview(
    string Signature,
    DateTime ReviewedAt,
    string ReviewedDevice);
