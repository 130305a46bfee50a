using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace SecureSync.Core;
public sealed record SyncPeer(string Id, string Name, string TokenHash, bool CanRequestSecrets = false, bool Revoked = false);
public sealed class PeerRegistry : IDisposable
{
    private readonly string path;
    private readonly Cipher cipher;
    private List<SyncPeer> peers;
    private readonly object gate = new();
    public PeerRegistry(string directory, byte[] key)
    {
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "peers.bin");
        cipher = new(key);
        peers = File.Exists(path) ? Wire.Decode<List<SyncPeer>>(cipher.Open(File.ReadAllBytes(path), "peers")) : [];
    }
    public SyncPeer[] List() { lock(gate) return peers.ToArray(); }
    private void Save()
    {
        // Writing to a unique temporary file and then moving it over the target keeps a crash from
        // leaving a half-written peer list; a failed write or move removes the temporary file.
        var temporary = path + "." + Guid.NewGuid() + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, cipher.Seal(Wire.Encode(peers), "peers"));
            File.Move(temporary, path, true);
        }
        catch { File.Delete(temporary); throw; }
    }
    public PairingTicket Add(string name, string host, int port, X509Certificate2 certificate)
    {
        lock(gate)
        {
            // Only the SHA-256 hash of the token is stored; the plain token leaves only inside the
            // returned ticket.
            var id = Guid.NewGuid().ToString(); var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var ticket = new PairingTicket { Name = name.Trim(), Host = host.Trim(), Port = port, PeerID = id, Token = token, CertificateSHA256 = Wire.Hash(certificate.RawData), CertificateDER = certificate.RawData };
            ticket.Validate();
            // This check runs after Validate, so a ticket error takes precedence over an empty
            // name.
            if (string.IsNullOrWhiteSpace(name)) throw new SyncException("invalid_peer_name");
            peers.Add(new SyncPeer(id, ticket.Name, Wire.Hash(token), false, false));
            // A failed save takes the peer back out, so the list stays as saved.
            try { Save(); } catch { peers.RemoveAt(peers.Count - 1); throw; }
            return ticket;
        }
    }
    public void Update(string id, bool allow, bool revoked = false)
    {
        lock(gate)
        {
            var index = peers.FindIndex(p => p.Id == id);
            if (index < 0) throw new SyncException("unauthorized_peer");
            // Revocation is one-way: passing revoked as false never clears an existing revocation,
            // while secret access is overwritten each call.
            var saved = peers[index];
            peers[index] = peers[index] with { CanRequestSecrets = allow, Revoked = revoked || peers[index].Revoked };
            try { Save(); } catch { peers[index] = saved; throw; }
        }
    }
    public SyncPeer Authorize(SyncRequest r)
    {
        lock(gate)
        {
            var peer = peers.FirstOrDefault(p => p.Id == r.PeerID && !p.Revoked);
            // Every failure gives the same error, and the fixed-time compare keeps timing from
            // revealing how much of the hash matched.
            if (r.Version != 1 || r.RequestID.Length is < 1 or > 160 || r.Token.Length > 1024 || peer == null || !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(peer.TokenHash), SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(r.Token)))) throw new SyncException("unauthorized_peer");
            return peer;
        }
    }
    public void Dispose() => cipher.Dispose();
}
