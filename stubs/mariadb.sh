#!/usr/bin/env bash
# Readies MariaDB, which stands in for SQL Server here: starts it when it isn't running and makes the
# login that App.config and the tests use. Run as root.
set -e
mariadb-admin ping >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb -e "CREATE USER IF NOT EXISTS 'wordnet'@'localhost' IDENTIFIED BY 'wordnet';
            GRANT ALL ON *.* TO 'wordnet'@'localhost';"
