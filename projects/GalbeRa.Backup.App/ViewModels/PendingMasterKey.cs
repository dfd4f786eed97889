using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalbeRa.Backup.App.Services;
using GalbeRa.Backup.Resources;

namespace GalbeRa.Backup.App.ViewModels;

/// <summary>
/// The owner's master key pair, awaiting its registration. A named
/// record rather than a <c>Tuple&lt;...&gt;</c>.
/// </summary>
public sealed record PendingMasterKey(string PrivateKeyPem, string PublicKeyPem, string Fingerprint);
