#!/usr/bin/env bash
# Installs and starts what the tests and the example need: Mono, the Firebird server with the
# bancodados database and login, and the stand-ins in stubs/. Safe to run twice.
set -e
cd "$(dirname "$0")"
apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete firebird3.0-server gcc

espera()
{
    for i in $(seq 30); do (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return; sleep 1; done
    return 1
}

# Firebird: no service manager here, so the server is started by hand as the firebird user.
pgrep -x firebird > /dev/null || setsid runuser -u firebird -- /usr/sbin/firebird < /dev/null > /dev/null 2>&1 &
espera 3050
. /etc/firebird/3.0/SYSDBA.password
db=/var/lib/firebird/3.0/data/bancodados.fdb
[ -f $db ] || echo "CREATE DATABASE 'localhost:$db';" | isql-fb -q -user "$ISC_USER" -password "$ISC_PASSWORD"
echo "CREATE OR ALTER USER banco PASSWORD 'banco123'; COMMIT;" |
    isql-fb -q -user "$ISC_USER" -password "$ISC_PASSWORD" localhost:$db

# SQL Server stand-in: database vendas, user sa, password s3nh4.
mcs -out:SqlServer/SqlServer.exe SqlServer/SqlServer.cs
pgrep -f SqlServer.exe > /dev/null || setsid mono SqlServer/SqlServer.exe 14330 vendas sa s3nh4 < /dev/null > /dev/null 2>&1 &
espera 14330

# Oracle client stand-in, found through LD_LIBRARY_PATH=stubs/Oracle.
gcc -shared -fPIC -o Oracle/libclntsh.so Oracle/oci.c
