using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>A 406 from the controller, with the API versions it supports.</summary>
public class ControllerApiVersionIncompatibleException(string message, Exception cause, NotAcceptableRestErrorContract contract)
    : ApiVersionIncompatibleException(message, cause)
{
    public NotAcceptableRestErrorContract Contract { get; } = contract;
}
