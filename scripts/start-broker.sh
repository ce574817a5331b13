#!/usr/bin/env bash
# Starts the RabbitMQ broker (Debian's rabbitmq-server) on this machine for the tests and the example.
set -e
if ! command -v rabbitmq-server >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y rabbitmq-server
fi
if ! rabbitmqctl status >/dev/null 2>&1; then
    rabbitmq-server -detached
fi
# await_startup fails at once while the new node has not registered yet, so it is asked again
for i in $(seq 1 60); do
    rabbitmqctl await_startup >/dev/null 2>&1 && exit 0
    sleep 1
done
rabbitmqctl await_startup
