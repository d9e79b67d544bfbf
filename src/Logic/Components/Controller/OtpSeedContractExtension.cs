using Shared.Base.Extensions;
using Shared.Base.Providers;
using Shared.Base.Providers.Interfaces;
using Shared.Client.Base.Extensions;
using Shared.Client.Entities;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Controller.Types.CodecDto;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Exceptions.ControllerApi;
using Shared.Client.Logic.Exceptions.Ui;
using Shared.Client.Logic.Ui.Debug.Interfaces;
using Shared.Client.Logic.Validate;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Http.Types;
using Shared.Qss.Encryption;
using Shared.Server.Types;
using Shared.Debug;
using Shared.Ssl.Exceptions;
using Shared.Tunnels.Enums;
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Shared.Client.Entities.RemoteLog;
using Shared.Client.Logic.Components.Codecs;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Contracts.RemotePayload;
using Shared.Client.Logic.Components.Controller.Types.Signatures;
using Shared.Client.Logic.Exceptions.Components.Controller;
using Shared.Client.Logic.IdentityProviders.RadiusOtp;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Server.Contracts.Api;
using Shared.Ui.Types;
using RemoteLogLevel = Shared.Client.Entities.RemoteLog.RemoteLogLevel;
using Shared.Qss.Ssl;
using Shared.Server.Contracts.Api.Entitlements;
using Shared.Client.Logic.Entitlements.Dto;
using static Shared.Client.Logic.Provider.Interfaces.TokenValidity;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Base.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.Controller.Types.Requests;
using Shared.Client.Logic.Components.Controller.Types.Signatures.Compression;
using Shared.Things.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Controller.Types.Signatures.Encryption;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens.Dto;
using Shared.Client.Logic.Components.Controller.Contracts.Login;
using Shared.Client.Logic.Components.Controller.Contracts.Processed;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types.CodecDto.Otp;
using Shared.Client.Logic.IdentityProviders.Impl.Fido2;
using Shared.Client.Logic.Interface;
using Shared.Client.Logic.Models.Migration;
using Shared.Client.Logic.Ssl;
using Shared.Client.Logic.System.Types;
using Shared.Qss.Ssl.DomainNameSystem;
using Shared.Client.Logic.VpnEngine.Types;
using System.Diagnostics.CodeAnalysis;
using Shared.Client.Logic.VpnEngine;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Impl.Radius;
using Shared.Client.Logic.Provider;
using Shared.Server.Contracts.Api.PeerIntelEndpoints.V2;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Ui;
using Shared.Client.Logic.Ui.Types;
using Shared.Client.Logic.Ui.UxManager;
using Shared.Ssl.Impl;
using System.Net.Sockets;
using Shared.Client.Logic.System.Type;
using Shared.Qss.Encryption.Impl.CngOrCryptoApi;
using Shared.Client.Logic.Components.System;
using Shared.Server.Dto.DeviceCheck;
using Shared.Server.Contracts.Api.PolicyEndpoints.V1.DeviceChecks;
using Shared.Server.Contracts.Api.PolicyEndpoints.V1;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts.AuthResponse;
using Shared.Client.Logic.Components.Controller.Contracts.Metadata;
using Shared.Client.Resources.Enums;
using Shared.Client.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.AuthRequest.ChangePassword;
using Shared.Client.Entities.Migration;
using Shared.Client.Logic.Components.Controller.Contracts.Dto;
using Shared.Client.Logic.Logging;
using Shared.Client.Logic.System;
using Shared.Client.Logic.Components.Entitlements.GlobExclude;
using Shared.Client.Logic.Entitlements.Dto.JsonConverter;
using Shared.Things;
using Shared.Client.Logic.Entitlements.Dto.JsonConverter.Peer.V2;
using Shared.Client.Logic.Components.Dto;
using Shared.Client.Tokens.Exceptions;
using Shared.Client.Logic.IdentityProviders.Impl.OneWelcome;
using Shared.Server.Contracts.Api.UserEndpoints.V1;
using Shared.Server.Contracts.Api.UserEndpoints.V2;
using Shared.Client.Logic.Components.Controller.Codecs;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Maps a one-time-password setup reply from the controller to the seed type the sign-in flow
    /// acts on. The reply's Type string picks the branch, and each branch reads only the fields
    /// that type carries.
    /// </summary>
    internal static class OtpSeedContractExtension
    {
        /// <summary>
        /// Never returns null; a Type that matches no case, including null, still yields a seed
        /// object.
        /// </summary>
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            // The case labels are matched exactly, so a Type that differs only in letter case
            // falls through to the default branch.
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info("New OTP Secret is received.");
                    // A secret seed keeps the raw secret together with its barcode and otpauth
                    // URL, so the user can enrol by typing the secret or by scanning the code.
                    return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
                case "RadiusChallenge":
                    Log.Info("Radius Challenge received. Message: " + otpInitializationResponseContract.ResponseMessage);
                    // State and Timeout are passed on so the answer to the challenge can be sent
                    // back within the same RADIUS exchange.
                    return new UserAction.Types.Otp.RadiusChallenge(
                        otpInitializationResponseContract.ResponseMessage,
                        otpInitializationResponseContract.State,
                        otpInitializationResponseContract.Timeout,
                        otpInitializationResponseContract.InputType);
                case "Push":
                    Log.Info("Push OTP received.");
                    return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
                case "Fido2":
                    Log.Info("FIDO2 OTP received.");
                    // IsRegistrationFlow tells the FIDO2 handler whether to register a new
                    // authenticator or to sign the challenge with one already registered.
                    return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
                default:
                    // Any Type not listed above, including an absent one, is read as a user whose
                    // seed is already set up, so only the input type is kept.
                    Log.Info("OTP seed is already initialized for this user.");
                    return new NoSeed(otpInitializationResponseContract.InputType);
            }
        }

    }
}
