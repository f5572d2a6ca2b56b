#!/usr/bin/env bash
# Stand-in start of the sample app: builds, starts two simulated BioRadios on loopback ports 5555
# and 5556, and runs the app on the Android stand-in host, which reads one command a line
# (scan, select N, connect, start, quit). The simulators stop when it exits.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build RaldaRexDevices.sln -nologo -v q >&2
simulator=stubs/SimulatedBioRadio/bin/Debug/net10.0/SimulatedBioRadio.dll
dotnet "$simulator" --port 5555 --id AYA1 >&2 &
first=$!
dotnet "$simulator" --port 5556 --id AVB2 >&2 &
second=$!
trap 'kill $first $second 2>/dev/null' EXIT
export STANDIN_DEVICES="BioRadio AYA@00A0C6000001=127.0.0.1:5555,BioRadio AVB@00A0C6000002=127.0.0.1:5556"
dotnet stubs/Android/bin/Debug/net10.0/AndroidStandIn.dll \
    SampleProject_BioRadio_XamarinSDK/bin/Debug/net10.0/SampleProject_BioRadio_XamarinSDK.dll
