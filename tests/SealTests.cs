/*
 * Tests the sealing primitives and the channel built on them. HKDF, X25519 and AES-GCM are checked
 * against fixed known-answer values. The key derivations are checked for refusal of wrong input
 * lengths. SealChannel is driven against a peer made from Seal's own Derive, Encrypt and Decrypt,
 * to pin down its counter rules in both protocol versions. The last test checks that LinkKeyStore
 * stores one key per device id and reads back nothing for a blob of the wrong size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using SolneNix;
using Xunit;

namespace Tests;

public sealed class SealTests
{
  static byte[] Hex(string h) => Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();
  /// <summary>
  /// Uses up to 32 bytes from NewEphemeral and pads with zeros past that, so lengths such as 33 can
  /// be requested.
  /// </summary>
  static byte[] Rand(int n) { var b = Seal.NewEphemeral(); return b.Take(n).Concat(new byte[Math.Max(0, n - 32)]).ToArray(); }
  /// <summary>
  /// A fresh device id per test keeps stored keys and AAD from clashing between runs.
  /// </summary>
  static string Dev() => "d" + Guid.NewGuid().ToString("N");

  [Fact]
  public void Hkdf_Rfc5869Case3_EmptySaltAndInfo_42Bytes()
  {
    var okm = Seal.Hkdf(Enumerable.Repeat((byte)0x0b, 22).ToArray(), new byte[0], "", 42);
    Assert.Equal(Hex("8da4e775a563c18f715f802a063c5a31b8a11f5c5ee1879ec3454e5f3c738d2d9d201395faa4b61a96c8"), okm);
  }

  [Fact]
  public void X25519_Rfc7748Vectors_AndLowOrderPointRefused()
  {
    Assert.Equal(Hex("c3da55379de9c6908e94ea4df28d084f32eccf03491c71f754b4075577a28552"),
      Seal.X25519(Hex("a546e36bf0527c9d3b16154b82465edd62144c0ac1fc5a18506a2244ba449ac4"),
                  Hex("e6db6867583030db3594c1a424b15f7c726624ec26b3353b10a903a6d0ab1c4c")));
    var a = Hex("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
    var b = Hex("5dab087e624a8a4b79e17f8b83800ee66f3bb1292618b6fd1c2f8b27ff88e0eb");
    Assert.Equal(Hex("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a"), Seal.X25519Public(a));
    Assert.Equal(Hex("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f"), Seal.X25519Public(b));
    var shared = Hex("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742");
    Assert.Equal(shared, Seal.X25519(a, Seal.X25519Public(b)));
    Assert.Equal(shared, Seal.X25519(b, Seal.X25519Public(a)));
    // An all-zero peer value must throw a SealException rather than produce a shared secret.
    Assert.Throws<SealException>(() => Seal.X25519(a, new byte[32]));
  }

  [Fact]
  public void Gcm_RoundTrips_AndRefusesAnyChangedInput()
  {
    // Known answer from another AES-GCM implementation, with Seal's nonce and AAD layout.
    var hello = Encoding.UTF8.GetBytes("{\"type\":\"hello\"}");
    var kat = Hex("5131a9ffa7fddd0ea5869c8f132ae5730d14e2b3d2abf0f4548b7b12890fbd9f");
    var k0 = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
    // Arguments are key, direction, device id, counter, plaintext and protocol version, and all of
    // them feed into the nonce or AAD.
    Assert.Equal(kat, Seal.Encrypt(k0, Seal.C2S, "d1", 5, hello, 2));
    Assert.Equal(hello, Seal.Decrypt(k0, Seal.C2S, "d1", 5, kat, 2));

    var key = Rand(32);
    var dev = Dev();
    var plain = Encoding.UTF8.GetBytes("{\"type\":\"result\"}");
    var ct = Seal.Encrypt(key, Seal.C2S, dev, 7, plain, 2);
    // The ciphertext is the plaintext plus a 16-byte tag.
    Assert.Equal(plain.Length + 16, ct.Length);
    Assert.Equal(plain, Seal.Decrypt(key, Seal.C2S, dev, 7, ct, 2));
    var flipped = (byte[])ct.Clone();
    flipped[3] ^= 1;
    // Changing any one input breaks the tag check: a ciphertext bit, the counter, the device, the
    // version or the direction. Input shorter than a tag is refused too, and counter 0 is refused
    // on encrypt.
    Assert.Throws<SealException>(() => Seal.Decrypt(key, Seal.C2S, dev, 7, flipped, 2));
    Assert.Throws<SealException>(() => Seal.Decrypt(key, Seal.C2S, dev, 8, ct, 2));
    Assert.Throws<SealException>(() => Seal.Decrypt(key, Seal.C2S, dev + "x", 7, ct, 2));
    Assert.Throws<SealException>(() => Seal.Decrypt(key, Seal.C2S, dev, 7, ct, 1));
    Assert.Throws<SealException>(() => Seal.Decrypt(key, Seal.S2C, dev, 7, ct, 2));
    Assert.Throws<SealException>(() => Seal.Decrypt(key, Seal.C2S, dev, 7, new byte[15], 2));
    Assert.Throws<SealException>(() => Seal.Encrypt(key, Seal.C2S, dev, 0, plain, 2));
    // A plaintext of exactly MaxFrame bytes is accepted and one byte more is refused.
    Assert.Equal(Seal.MaxFrame + 16, Seal.Encrypt(key, Seal.C2S, dev, 1, new byte[Seal.MaxFrame]).Length);
    Assert.Throws<SealException>(() => Seal.Encrypt(key, Seal.C2S, dev, 1, new byte[Seal.MaxFrame + 1]));
  }

  [Fact]
  public void Derive_RefusesBadKeySaltAndEphemeralLengths()
  {
    byte[] k = Rand(32), s = Rand(16), e = Rand(32);
    // Derive takes a 32-byte link key and two 16-byte salts. DeriveV2 also takes a 32-byte shared
    // secret and two 32-byte public keys, and returns 32 bytes.
    Assert.Throws<SealException>(() => Seal.Derive(Rand(31), s, s, Seal.C2S));
    Assert.Throws<SealException>(() => Seal.Derive(k, Rand(15), s, Seal.C2S));
    Assert.Throws<SealException>(() => Seal.Derive(k, s, Rand(17), Seal.C2S));
    Assert.Throws<SealException>(() => Seal.DeriveV2(Rand(33), s, s, Seal.C2S, e, e, e));
    Assert.Throws<SealException>(() => Seal.DeriveV2(k, s, Rand(32), Seal.C2S, e, e, e));
    Assert.Throws<SealException>(() => Seal.DeriveV2(k, s, s, Seal.C2S, Rand(31), e, e));
    Assert.Throws<SealException>(() => Seal.DeriveV2(k, s, s, Seal.C2S, e, Rand(16), e));
    Assert.Throws<SealException>(() => Seal.DeriveV2(k, s, s, Seal.C2S, e, e, Rand(33)));
    Assert.Throws<SealException>(() => Seal.X25519(Rand(31), e));
    Assert.Equal(32, Seal.DeriveV2(k, s, s, Seal.C2S, e, e, e).Length);
  }

  // The helper's channel against a server peer built from Seal's own functions.
  [Theory]
  [InlineData(1)]
  [InlineData(2)]
  public void Channel_TalksToThePeer_AndKeepsTheCounterRules(int version)
  {
    var json = new JavaScriptSerializer();
    byte[] link = Rand(32), saltH = Seal.NewSalt(), saltS = Seal.NewSalt();
    byte[] ephH = Seal.NewEphemeral(), ephS = Seal.NewEphemeral();
    byte[] epkH = Seal.X25519Public(ephH), epkS = Seal.X25519Public(ephS);
    var dev = Dev();
    SealChannel ch;
    Func<byte, byte[]> peerKey;
    if (version == 1)
    {
      ch = new SealChannel(link, dev, saltH, saltS);
      peerKey = dir => Seal.Derive(link, saltH, saltS, dir);
    }
    else
    {
      // In version 2 each side computes the same X25519 secret from its own ephemeral private key
      // and the other's public key.
      ch = new SealChannel(link, dev, saltH, saltS, Seal.X25519(ephH, epkS), epkH, epkS);
      peerKey = dir => Seal.DeriveV2(link, saltH, saltS, dir, Seal.X25519(ephS, epkH), epkH, epkS);
    }

    for (long c = 1; c <= 2; c++)
    {
      var up = ch.SealFrame(new Dictionary<string, object> { { "type", "result" }, { "n", c } });
      Assert.Equal("sealed", up["type"]);
      Assert.Equal(c, up["c"]);
      // Upward frames carry type "sealed", counter c from 1 and base64 ciphertext d; the JSON
      // inside keeps key order.
      var text = Encoding.UTF8.GetString(Seal.Decrypt(peerKey(Seal.C2S), Seal.C2S, dev, c, Convert.FromBase64String((string)up["d"]), version));
      Assert.Equal("{\"type\":\"result\",\"n\":" + c + "}", text);
    }

    var send = peerKey(Seal.S2C);
    Dictionary<string, object> Down(int c, string body, bool forge = false)
    {
      var d = Seal.Encrypt(send, Seal.S2C, dev, c, Encoding.UTF8.GetBytes(body), version);
      if (forge) d[0] ^= 0x80;
      // The serializer round trip hands OpenFrame the same value types a parsed network frame
      // would have.
      return (Dictionary<string, object>)json.DeserializeObject(json.Serialize(new Dictionary<string, object> { { "type", "sealed" }, { "c", c }, { "d", Convert.ToBase64String(d) } }));
    }
    // Downward counters must be exactly the next one. A refused frame, whether skipped, forged or
    // replayed, does not use up its counter, so the genuine frame can still follow.
    Assert.Throws<SealException>(() => ch.OpenFrame(Down(2, "{\"type\":\"act\"}")));   // dropped 1
    Assert.Throws<SealException>(() => ch.OpenFrame(Down(1, "{\"type\":\"act\"}", forge: true)));
    Assert.Equal("act", ch.OpenFrame(Down(1, "{\"type\":\"act\"}"))["type"]);
    Assert.Throws<SealException>(() => ch.OpenFrame(Down(1, "{\"type\":\"act\"}")));   // replay
    Assert.Throws<SealException>(() => ch.OpenFrame(Down(3, "{\"type\":\"stop\"}")));  // before 2
    Assert.Equal("observe", ch.OpenFrame(Down(2, "{\"type\":\"observe\"}"))["type"]);
    // An unsealed frame is refused, and so is a sealed body that is not a JSON object.
    Assert.Throws<SealException>(() => ch.OpenFrame(new Dictionary<string, object> { { "type", "act" }, { "c", 3 } }));
    Assert.Throws<SealException>(() => ch.OpenFrame(Down(3, "[1,2]")));
  }

  [Fact]
  public void LinkKeyStore_SavesLoadsDeletes_AndRefusesAWrongSizedBlob()
  {
    var dev = Dev();
    try
    {
      Assert.Null(LinkKeyStore.Load(dev));
      var key = Rand(32);
      LinkKeyStore.Save(dev, key);
      Assert.Equal(key, LinkKeyStore.Load(dev));
      Assert.Null(LinkKeyStore.Load(dev + "x"));
      LinkKeyStore.Delete(dev);
      Assert.Null(LinkKeyStore.Load(dev));
      // A 16-byte key can be saved, but Load then gives null rather than a wrong-sized key.
      LinkKeyStore.Save(dev, Rand(16));
      Assert.Null(LinkKeyStore.Load(dev));
    }
    finally { LinkKeyStore.Delete(dev); }
  }
}
