#!/usr/bin/env bash
# Starts the stand-ins in the background (source this file with a state folder):
#  - the SQL Server stand-in on 127.0.0.1:1433 (and UDP 1434), its catalogs in $1/data, TLS on
#    the cloud servers' certificate;
#  - the SMTP stand-in on 127.0.0.1:2525 for user shop@example.com, password secret-pw,
#    each message received kept in the Maildir $1/mail.
# Their process ids go to $1/standins.pids.
state="$1"
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
mkdir -p "$state/data"
dotnet build "$root/stubs/SqlServer/SqlServer.csproj" -nologo -v q >/dev/null
mono "$root/stubs/SqlServer/bin/Debug/net48/SqlServer.exe" "$state/data" "$root/src/Database/Hazel.sql" /etc/hazel-test-pki/sql.pfx >"$state/sqlserver.log" 2>&1 &
echo $! >"$state/standins.pids"
/usr/bin/python3 "$root/stubs/Smtp/smtp_server.py" 2525 /etc/hazel-test-pki/localhost.crt /etc/hazel-test-pki/localhost.key shop@example.com secret-pw "$state/mail" >"$state/smtp.log" 2>&1 &
echo $! >>"$state/standins.pids"
for port in 1433 2525; do
    for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
export HAZEL_MAILDIR="$state/mail"
