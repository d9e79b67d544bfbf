namespace Shared.Service.Exceptions;

/// <summary>The headless service can't answer this kind of sign-in.</summary>
public class ProviderNotSupportedException(string message) : Exception(message);

public class OnboardingProviderNotSupportedException(string message) : ProviderNotSupportedException(message);
