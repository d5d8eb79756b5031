/*
 * Keeps this machine's id, its linked peers and the remote permissions it granted, persisted as
 * JSON in settings.json. Loading either reads that file or creates a record with a random id and
 * saves it at once, so the id survives restarts. Each change builds a replacement list under one
 * lock and rewrites the whole file, so writes never interleave.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace EnlaceLAN
{
    /// <summary>
    /// ProtectedKey holds what Crypto.Protect returned; Crypto.Unprotect gives the key back.
    /// </summary>
    public sealed class LinkedPeer
    {
        /// <summary>
        /// PublicIdentity is null for links made by invitation.
        /// </summary>
        public string Id, Name, Address, ProtectedKey, PublicIdentity;
    }

    /// <summary>
    /// RemoteAllowed matches Id and PublicKey together, so a known id with another key is refused.
    /// </summary>
    public sealed class RemotePermission
    {
        public string Id, Name, PublicKey;
    }

    public sealed class StoreData
    {
        public string Id;
        public List<LinkedPeer> Peers = new List<LinkedPeer>();
        public List<RemotePermission> Remote = new List<RemotePermission>();
    }

    /// <summary>
    /// settings.json in the given folder. Every change replaces a list instead of editing it, so a
    /// list read from Data by another thread never changes under it.
    /// </summary>
    public sealed class Store
    {
        private readonly object gate = new object();
        private readonly string file;
        public readonly string DirectoryPath;
        public readonly StoreData Data;

        public Store(string directory)
        {
            DirectoryPath = directory;
            Directory.CreateDirectory(directory);
            file = Path.Combine(directory, "settings.json");
            if (File.Exists(file))
                Data = new JavaScriptSerializer().Deserialize<StoreData>(File.ReadAllText(file));
            else
            {
                Data = new StoreData { Id = Crypto.RandomHex(16) };
                Save();
            }
        }

        public void Link(string id, string name, string address, string key, string publicIdentity)
        {
            // The key is protected before the lock is taken, keeping that work out of the critical
            // section.
            var peer = new LinkedPeer { Id = id, Name = name, Address = address, ProtectedKey = Crypto.Protect(key), PublicIdentity = publicIdentity };
            lock (gate)
            {
                // Drops any earlier link with this id and appends the new one, so renewing keeps
                // one entry per id, moved to the end of the list.
                Data.Peers = Data.Peers.Where(p => p.Id != id).Concat(new[] { peer }).ToList();
                Save();
            }
        }

        public List<LinkedPeer> All()
        {
            // A copy, so callers may enumerate it while other threads change links.
            lock (gate) return Data.Peers.ToList();
        }

        public LinkedPeer Find(string id)
        {
            // Returns the stored object itself, or null when no link has the id.
            lock (gate) return Data.Peers.FirstOrDefault(p => p.Id == id);
        }

        public void Forget(string id)
        {
            lock (gate)
            {
                Data.Peers = Data.Peers.Where(p => p.Id != id).ToList();
                Save();
            }
        }

        public void AllowRemote(string id, string name, string publicKey)
        {
            lock (gate)
            {
                Data.Remote = Data.Remote.Where(r => r.Id != id).Concat(new[] { new RemotePermission { Id = id, Name = name, PublicKey = publicKey } }).ToList();
                Save();
            }
        }

        public bool RemoteAllowed(string id, string publicKey)
        {
            lock (gate) return Data.Remote.Any(r => r.Id == id && r.PublicKey == publicKey);
        }

        public void RevokeRemote(string id)
        {
            lock (gate)
            {
                Data.Remote = Data.Remote.Where(r => r.Id != id).ToList();
                Save();
            }
        }

        private void Save()
        {
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(Data));
        }
    }
}
