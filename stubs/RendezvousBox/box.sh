#!/bin/sh
# Stand-in for the rendezvous box's command interface, run by the test sshd for each remote command
# (authorized_keys command="box.sh <data folder>"). Every command is logged to commands.log and
# answered with the file of the data folder named after it, spaces and slashes as '_' (for example
# "list xml" -> list_xml, "disclaimer text 7 12" -> disclaimer_text_7_12); a command without a file
# fails with exit code 1, and one with a file of that name plus ".sh" runs that script instead (a
# command that takes its time). The tests write the files.
dir="$1"
printf '%s\n' "$SSH_ORIGINAL_COMMAND" >> "$dir/commands.log"
file="$dir/$(printf '%s' "$SSH_ORIGINAL_COMMAND" | tr ' /' '__')"
[ -f "$file.sh" ] && exec /bin/sh "$file.sh"
if [ -z "$SSH_ORIGINAL_COMMAND" ] || [ ! -f "$file" ]; then
    echo "unknown command: $SSH_ORIGINAL_COMMAND" >&2
    exit 1
fi
cat "$file"
