/*
 * Like the certificate password prompt, but the SignedData delegate takes a string argument and
 * the action also carries a settable Pin. Remedy properties and delegate are fixed at
 * construction, and the delegate is only stored here.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificatePinAction : UserAction
{
	public EnterPasswordCertificatePinAction(string id, string message, RemedyProperties remedyProperties, Func<string, SignedData> createSignedDataFunction, string groupId)
		: base(id, message, null, groupId, isError: false)
	{
		RemedyProperties = remedyProperties;
		CreateSignedDataFunction = createSignedDataFunction;
	}

	public RemedyProperties RemedyProperties { get; }
	public Func<string, SignedData> CreateSignedDataFunction { get; }
	public string Pin { get; set; }

	public override string Type => "enterPasswordCertificatePin";
}
