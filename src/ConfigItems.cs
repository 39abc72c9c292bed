/*
 * Names the configuration entries the app keeps: a path, encrypted user details and a tree nodes
 * file.
 */
using System.IO;
using System.Runtime.CompilerServices;
using MibeTec.App.Win.Shared;
using Newtonsoft.Json;

namespace MibeTec.App.Win
{
    internal enum ConfigItems
    {
        Path,
        EncryptedUserDetails,
        TreeNodesFile,
    }
}
