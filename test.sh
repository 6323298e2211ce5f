#!/usr/bin/env bash
# Builds the library and runs its tests on a local MariaDB: installs mariadb-server when it is
# missing, starts it, creates the test database and user, then runs dotnet test.
set -euo pipefail
cd "$(dirname "$0")"
if ! dpkg -s mariadb-server >/dev/null 2>&1; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server
fi
service mariadb start
mariadb -e "CREATE DATABASE IF NOT EXISTS nodexml_test;
	CREATE USER IF NOT EXISTS 'nodexml'@'localhost' IDENTIFIED BY 'nodexml';
	GRANT ALL ON nodexml_test.* TO 'nodexml'@'localhost';"
dotnet test
