#!/bin/sh
# Stand-in for a Windows machine with the game, the VR mod and the VR runtime installed, laid out
# in the folder given as $1 for the launcher under Mono: run the launcher from that folder with
# MONO_REGISTRY_PATH="$1/registry" and MONO_IOMAP=all. None of those programs is rebuilt here.
set -eu
mkdir -p "$1" && cd "$1"
root=$(pwd)
game=$root/game
tools=$game/TF2VR/tools

# Registry stand-in: Mono reads HKLM\SOFTWARE\Respawn\Titanfall2 from this file.
mkdir -p registry/LocalMachine/software/respawn/titanfall2 "$game/TF2VR/plugins" "$tools"
printf '<values><value name="Install Dir" type="string">%s</value></values>\n' "$game" \
    > registry/LocalMachine/software/respawn/titanfall2/values.xml

# Game and mod files: empty placeholders, the launcher only checks that they exist.
: > "$game/Titanfall2.exe"
: > "$game/Titanfall2VRLauncher.exe"
: > "$game/TF2VR/plugins/Titanfall2VR.dll"

# A sample of the mod's launch.json.
cat > "$tools/launch.json" <<'JSON'
{
  "arguments": ["-profile", "{profile}", "-w", "{width}", "-h", "{height}"],
  "vrArguments": ["-vr", "-sound={sound}", "+name \"Pilot\" C:\\Saves\\"]
}
JSON

# Stand-in for the mod's crash monitor: it starts no game, and only appends the arguments and the
# environment it was handed to the log that the launcher names in TF2VR_COMPAT_LOG.
cat > "$tools/crash_monitor.exe" <<'SH'
#!/bin/sh
# Stand-in for the mod's crash monitor: records what the launcher handed on, and starts nothing.
{ printf '%s\n' "$@"; env | grep -E '^(TF2VR_|XR_|VR_|DISABLE_)' | sort; } >> "$TF2VR_COMPAT_LOG"
SH
chmod +x "$tools/crash_monitor.exe"

# Stand-in for the VR runtime's OpenXR manifest, under the launcher's Windows path taken as a
# relative file name in the folder the launcher starts from.
cat > 'C:\Program Files\KRVR Native\krvr_xr2\krvr_xr2.runtime.json' <<'JSON'
{
  "file_format_version": "1.0.0",
  "runtime": { "name": "Stand-in runtime", "library_path": ".\\krvr_xr2.dll" }
}
JSON
