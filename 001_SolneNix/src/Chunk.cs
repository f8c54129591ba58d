using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace SolneNix
{
    // USB frames can be about one megabyte; the file path's websocket can carry far
    // more than that, and both paths must carry the same requests.  A document the
    // local backend reads comes back as JSON holding the whole file base64-encoded, so
    // anything around or past that size has to be carried in pieces on the way up.  The
    // bridge never looks inside a "chunk" frame; it only passes it along, so one bridge
    // serves both bindings unchanged.
    class ChunkException : Exception
    {
        public ChunkException(string m) : base(m) { }
    }

    static class Chunk
    {
        public const int Piece = 900 * 1024;            // under the USB frame cap
        public const int MaxPieces = 16;
        public const int MaxTotal = 12 * 1024 * 1024;   // 12 MiB of text in all

        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // The ready frames for a serialized request: the request itself when it already
        // fits, otherwise "chunk" frames carrying its text.  Splitting the *text* is what
        // keeps this binding free of the backend's wire format — what is on the other end
        // builds the JSON anyway.  The pieces must go through in order over the same
        // ordered channel; an interleaved request would be a protocol error on the far
        // side, and this binding only ever has one request in flight.
        public static List<string> Split(string text, int piece = Piece, string id = null)
        {
            // Text that fits goes out unwrapped, so the receiver's non-chunk path takes it.
            // Chunked output therefore always has at least two pieces.
            if (text.Length <= piece) return new List<string> { text };

            // Ceiling division: 2,000,000 chars with the default 921,600-char piece gives n = 3.
            // Lengths count UTF-16 chars, not bytes.
            var n = (text.Length + piece - 1) / piece;
            // With the default piece, 16 pieces reach about 14 MiB, so MaxTotal is the tighter
            // limit. MaxPieces binds only when a smaller piece is passed.
            if (n > MaxPieces || text.Length > MaxTotal)
                throw new ChunkException("frame too large even in chunks");

            if (id == null)
            {
                var b = new byte[8];
                using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
                // 8 random bytes become 16 lowercase hex characters.
                id = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
            }

            var frames = new List<string>();
            for (var i = 0; i < n; i++)
            {
                // The serialized frame is longer than its piece by the wrapper and any JSON
                // escaping.
                frames.Add(json.Serialize(new Dictionary<string, object> {
                    {"type", "chunk"}, {"id", id}, {"i", i}, {"n", n},
                    {"d", text.Substring(i * piece, Math.Min(piece, text.Length - i * piece))}
                }));
            }
            return frames;
        }
    }

    class ChunkReassembler
    {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        readonly System.Text.StringBuilder parts = new System.Text.StringBuilder();
        string id;
        int n, got;

        // Returns the finished text when a chunk completes it, null while more are due,
        // and the frame itself for anything that is not a chunk — so the caller treats
        // both transports the same whether or not chunking is in play.
        public string Feed(string text)
        {
            Dictionary<string, object> m = null;
            // Malformed JSON or a non-object frame falls through as not a chunk.
            try { m = json.DeserializeObject(text) as Dictionary<string, object>; } catch { }

            object t;
            if (m == null || !m.TryGetValue("type", out t) || (string)t != "chunk")
            {
                // A request and chunking never interleave from this binding, and a loose
                // response is never expected from a backend this binding did not ask.
                if (id != null) throw new ChunkException("a frame arrived in the middle of a chunked one");
                return text;
            }

            object cid, ci, cn, cd;
            // JavaScriptSerializer yields int for integers that fit, so "i" and "n" are checked as
            // int.
            if (!m.TryGetValue("id", out cid) || !(cid is string) ||
                !m.TryGetValue("i", out ci) || !(ci is int) ||
                !m.TryGetValue("n", out cn) || !(cn is int) ||
                !m.TryGetValue("d", out cd) || !(cd is string))
                throw new ChunkException("bad chunk");
            var i = (int)ci;
            var total = (int)cn;
            // A one-piece chunk never comes from Split, which sends such text unwrapped.
            if (total < 2 || total > Chunk.MaxPieces) throw new ChunkException("bad chunk");

            if (id == null)
            {
                // The first piece of a new chunked frame fixes its id and count.
                if (i != 0) throw new ChunkException("a chunked frame must start at piece 0");
                id = (string)cid; n = total; parts.Clear(); got = 0;
            }
            // Requiring i == got rejects gaps, repeats and reordering, along with any change of id
            // or count mid-frame.
            if ((string)cid != id || total != n || i != got)
                throw new ChunkException("chunk out of order");

            parts.Append((string)cd);
            // Piece sizes are not checked on arrival, so the running length bounds the memory
            // held.
            if (parts.Length > Chunk.MaxTotal) throw new ChunkException("chunked frame too large");
            got++;
            if (got < n) return null;

            var whole = parts.ToString();
            // Clearing the state lets the next frame start a new chunked run or pass through.
            id = null; parts.Clear(); got = 0;
            return whole;
        }
    }
}
