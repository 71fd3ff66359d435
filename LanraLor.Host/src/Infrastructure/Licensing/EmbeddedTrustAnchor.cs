using System;
using System.Linq;
using System.Security.Cryptography;

namespace LanraLor.Host.Infrastructure.Licensing;

/// <summary>
/// The licensing public key built into the host. Only its public half exists; the trusted-public-key.json
/// shipped beside the host must hold the same key.
/// </summary>
public static class EmbeddedTrustAnchor
{
    private static readonly byte[] Modulus = Convert.FromBase64String("yy2IAjJknue7iUv/ffH9Gs/ot1d+kwtwwAD0/8BaUqgzW1fXdlgPJENVK0yieI2xelRmk0NEV8K5IMtKuMULhizfhQJ5fqftAtsKQ0JeBJmpQzf5kzvUwq10i53DfXG3e7O7R9cFt7kjskMPRikFEHKFE4i40mF0vGs0XmavYt3KO7b8jgoRbF7/bTX6sFaZ52X/PMnUFxav9/idqsNj90VK8NB+aZf2mYPgh6Z2xSa4sfCXB2F8a+M5pSvBcG/dw+3J4/vMWJN9c6VPiILdFJv0EmMk7QbI9a5HnrbP/yfhbfovpen0kwtTOWD1EIM/DbgQ/krNAIQa2nTaxbS6kQ==");
    private static readonly byte[] Exponent = Convert.FromBase64String("AQAB");

    public static void AssertMatches(RSAParameters anchor)
    {
        if (anchor.Modulus is null || anchor.Exponent is null || !anchor.Modulus.SequenceEqual(Modulus) || !anchor.Exponent.SequenceEqual(Exponent))
            throw new CryptographicException("The trusted public-key file does not match the key built into the host.");
    }
}
