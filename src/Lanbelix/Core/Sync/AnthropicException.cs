/*
 * Exception that carries only a message, with no extra data or inner exception.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanbelix.Core.Sync;

public sealed class AnthropicException(string message) : Exception(message);
