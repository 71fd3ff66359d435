/*
 * Holds the single process-wide Host services instance and hands it to modules through Current.
 * Current throws if nothing has been set, or if the Host reports a different contract major
 * version. Initialize publishes the instance under a lock and accepts a repeat call only for the
 * same object, while ResetForTesting clears it. Volatile writes pair with the unlocked
 * Volatile.Read in Current, so readers see a fully published reference.
 */
using System;

using System.Threading;



namespace LanraLor.Host.Abstractions;



public static class HostApi

{

    private static readonly object SyncRoot = new();

    private const string MissingHostMessage = "LanraLor Host is not initialized. Repair or reinstall the LanraLor Host, restart Civil 3D, and try again.";

    private static IHostServices? services;



    public static IHostServices Current

    {

        get

        {

            IHostServices? current = Volatile.Read(ref services);

            if (current is null)

            {

                throw new HostApiUnavailableException(

                    MissingHostMessage);

            }



            Version contractVersion = current.Version.ContractVersion;
            // Only the major number has to match HostContract.SupportedMajor, so a Host reporting
            // 1.4 passes while 2.0 throws. The check runs on every read of Current.
            if (contractVersion.Major != HostContract.SupportedMajor || contractVersion.Minor < 0)
            {
                throw new HostApiIncompatibleException(
                    $"The installed LanraLor Host API {contractVersion} is incompatible with Host API {HostContract.SupportedMajor}.x. Update or repair LanraLor and try again.");
            }

            return current;
        }
    }



    internal static void Initialize(IHostServices hostServices)

    {

        if (hostServices is null)

        {

            throw new ArgumentNullException(nameof(hostServices));

        }



        lock (SyncRoot)

        {

            if (services is not null && !ReferenceEquals(services, hostServices))

            {

                throw new InvalidOperationException(

                    "Host API services have already been initialized.");

            }



            Volatile.Write(ref services, hostServices);

        }

    }



    internal static void ResetForTesting()

    {

        lock (SyncRoot)

        {

            Volatile.Write(ref services, null);

        }

    }

}
