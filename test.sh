#!/usr/bin/env bash
# Builds the whole solution, the App included, starts the relay and Ollama stand-ins on loopback,
# runs the tests and stops the stand-ins again.
set -euo pipefail
cd "$(dirname "$0")"
# Makes the development certificate and trusts it for OpenSSL; it exits non-zero when browsers
# (which the tests don't use) can't be told to trust it too.
dotnet dev-certs https --trust >/dev/null 2>&1 || true
export SSL_CERT_DIR="$HOME/.aspnet/dev-certs/trust:${SSL_CERT_DIR:-/usr/lib/ssl/certs}"
dotnet build IxleTro.slnx
export Logging__LogLevel__Default=Warning
dotnet stubs/relay/bin/Debug/net10.0/Relay.dll --urls https://localhost:5443 &
relay=$!
dotnet stubs/ollama/bin/Debug/net10.0/Ollama.dll &
ollama=$!
trap 'kill $relay $ollama 2>/dev/null || true' EXIT
for port in 5443 11434; do
  for _ in $(seq 60); do (exec 3<>"/dev/tcp/localhost/$port") 2>/dev/null && break; sleep 0.5; done
done
dotnet test tests/IxleTro.Tests.csproj --no-build
