/*
 * Certificate login state: the candidate certificates, the chosen one and the PIN handling flags.
 * A service response submits straight away without reading the configuration manager.
 */
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CertificateLoginAction : AuthenticationLoginAction
{
	public List<SecureCertificate> Certificates { get; set; }
	public SecureCertificate SelectedCertificate { get; set; }
	public bool UsePinCaching { get; set; }

	public SecureString Pin { get; set; }
	public bool ShowPinUi { get; set; }
	public bool CancelPinUi { get; set; }

	public bool CleanPin { get; set; }
	public bool Refresh { get; set; }

	public void SetCertificateThumbprint(string certificateThumbprint)
	{
		// A change of selection to a different id sets CleanPin, including a change to none when
		// Certificates is null or nothing matches. Reselecting the same id leaves CleanPin alone,
		// and nothing here resets it.
		var oldCertId = SelectedCertificate?.Id;
		SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
		if (oldCertId != SelectedCertificate?.Id)
		{
			CleanPin = true;
		}
	}

	public void SetCancelPin()
	{
		Pin = null;
		CancelPinUi = true;
	}

	public override Task ServiceResponseAsync(IConfiguratorManager configurationManager)
	{
		return SubmitAsync();
	}
}
