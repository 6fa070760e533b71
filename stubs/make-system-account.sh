#!/bin/sh
# STAND-IN for Windows' SYSTEM account: a local account named "NT AUTHORITY\SYSTEM" (uid 18, group 0),
# made once. A process run as it (setpriv --reuid=18, as the Task Scheduler stand-in runs a SYSTEM task)
# has Is_LocalSystem() true.
grep -q '^NT AUTHORITY\\SYSTEM:' /etc/passwd ||
  printf '%s\n' 'NT AUTHORITY\SYSTEM:x:18:0:SYSTEM stand-in:/nonexistent:/usr/sbin/nologin' >> /etc/passwd
