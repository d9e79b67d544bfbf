/*
 * Non-error user action that asks for a certificate password. It holds the remedy properties and a
 * parameterless delegate producing SignedData, both fixed at construction; the delegate is only
 * stored here, never called.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificateAction : UserAction
{
	public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, Func<SignedData> createSignedDataFunction, string groupId)
		: base(id, message, null, groupId, isError: false)
	{
		RemedyProperties = remedyProperties;
		CreateSignedDataFunction = createSignedDataFunction;
	}

	public RemedyProperties RemedyProperties { get; }
	public Func<SignedData> CreateSignedDataFunction { get; }

	public override string Type => "enterPasswordCertificate";
}
