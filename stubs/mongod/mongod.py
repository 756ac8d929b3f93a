#!/usr/bin/python3
"""Stand-in for the MongoDB server: it speaks the wire protocol on 127.0.0.1 for exactly what the
MongoDB .NET driver sends for TagHistorianDatabase, with SCRAM-SHA-256 for one user, and keeps
the data in memory with mongomock.

Usage: mongod.py PORT USER PASSWORD
"""
import base64
import datetime
import hashlib
import hmac
import os
import socketserver
import struct
import sys
import threading

import bson
from bson.int64 import Int64
import mongomock
import mongomock.collection
from mongomock import filtering

OP_REPLY, OP_QUERY, OP_MSG = 1, 2004, 2013
ITERATIONS = 4096
OPEN_COMMANDS = {'ismaster', 'hello', 'saslstart', 'saslcontinue', 'ping', 'buildinfo', 'endsessions'}


def _bson_sorted(items, key=None, reverse=False):
    """sorted() for mongomock's $push with $sort, which cannot order embedded documents itself:
    where Python cannot compare the keys, they are compared in BSON order."""
    try:
        return sorted(items, key=key, reverse=reverse)
    except TypeError:
        return sorted(items, key=lambda d: filtering.BsonComparable(key(d) if key else d), reverse=reverse)


mongomock.collection.sorted = _bson_sorted


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True

    def __init__(self, port, user, password):
        super().__init__(('127.0.0.1', port), Connection)
        self.user = user
        self.salt = os.urandom(16)
        salted = hashlib.pbkdf2_hmac('sha256', password.encode(), self.salt, ITERATIONS)
        self.stored_key = hashlib.sha256(_hmac(salted, b'Client Key')).digest()
        self.server_key = _hmac(salted, b'Server Key')
        self.client = mongomock.MongoClient()
        self.lock = threading.Lock()
        self.connections = 0


def _hmac(key, message):
    return hmac.new(key, message, hashlib.sha256).digest()


def _fields(message):
    return dict(part.split('=', 1) for part in message.split(','))


class Connection(socketserver.BaseRequestHandler):
    def setup(self):
        self.authenticated = False
        self.scram = None
        with self.server.lock:
            self.server.connections += 1
            self.id = self.server.connections

    def handle(self):
        while True:
            header = self._read(16)
            if header is None:
                return
            length, request_id, _, op_code = struct.unpack('<iiii', header)
            data = self._read(length - 16)
            if data is None:
                return
            if op_code == OP_QUERY:
                start = data.index(b'\0', 4) + 9
                size = struct.unpack_from('<i', data, start)[0]
                reply = self.command(bson.decode(data[start:start + size]), 'admin')
                body = struct.pack('<iqii', 0, 0, 0, 1) + bson.encode(reply)
                self._send(OP_REPLY, request_id, body)
            elif op_code == OP_MSG:
                flags = struct.unpack_from('<I', data)[0]
                command = self._sections(data[4:len(data) - (4 if flags & 1 else 0)])
                reply = self.command(command, command.get('$db', 'admin'))
                if not flags & 2:
                    self._send(OP_MSG, request_id, struct.pack('<IB', 0, 0) + bson.encode(reply))
            else:
                return

    def _read(self, count):
        data = b''
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def _send(self, op_code, response_to, body):
        self.request.sendall(struct.pack('<iiii', 16 + len(body), 0, response_to, op_code) + body)

    @staticmethod
    def _sections(data):
        """The body section, with each document sequence section added to it as a list."""
        command, sequences, position = {}, {}, 0
        while position < len(data):
            size = struct.unpack_from('<i', data, position + 1)[0]
            if data[position] == 0:
                command = bson.decode(data[position + 1:position + 1 + size])
            else:
                end = data.index(b'\0', position + 5)
                documents, offset = [], end + 1
                while offset < position + 1 + size:
                    doc_size = struct.unpack_from('<i', data, offset)[0]
                    documents.append(bson.decode(data[offset:offset + doc_size]))
                    offset += doc_size
                sequences[data[position + 5:end].decode()] = documents
            position += 1 + size
        command.update(sequences)
        return command

    def command(self, command, db_name):
        name = next(iter(command))
        handler = getattr(self, 'cmd_' + name.lower(), None)
        if handler is None:
            return {'ok': 0.0, 'errmsg': "no such command: '%s'" % name, 'code': 59, 'codeName': 'CommandNotFound'}
        if not self.authenticated and name.lower() not in OPEN_COMMANDS:
            return {'ok': 0.0, 'errmsg': 'command %s requires authentication' % name, 'code': 13, 'codeName': 'Unauthorized'}
        try:
            with self.server.lock:
                reply = handler(command, self.server.client[db_name])
        except Exception as e:  # mongomock's errors go back to the driver as command errors
            return {'ok': 0.0, 'errmsg': str(e), 'code': 2, 'codeName': 'BadValue'}
        reply.setdefault('ok', 1.0)
        return reply

    def cmd_ismaster(self, command, db):
        reply = {'ismaster': True, 'isWritablePrimary': True, 'helloOk': True, 'maxBsonObjectSize': 16777216,
                 'maxMessageSizeBytes': 48000000, 'maxWriteBatchSize': 100000,
                 'localTime': datetime.datetime.utcnow(), 'minWireVersion': 0, 'maxWireVersion': 13,
                 'readOnly': False, 'connectionId': self.id}
        if 'saslSupportedMechs' in command:
            reply['saslSupportedMechs'] = ['SCRAM-SHA-256']
        return reply

    cmd_hello = cmd_ismaster

    def cmd_saslstart(self, command, db):
        if command.get('mechanism') != 'SCRAM-SHA-256':
            raise ValueError('unsupported mechanism')
        client_first = bytes(command['payload']).decode()
        bare = client_first[client_first.index('n='):]
        attributes = _fields(bare)
        nonce = attributes['r'] + base64.b64encode(os.urandom(18)).decode()
        server_first = 'r=%s,s=%s,i=%d' % (nonce, base64.b64encode(self.server.salt).decode(), ITERATIONS)
        user = attributes['n'].replace('=2C', ',').replace('=3D', '=')
        self.scram = (user, bare, server_first, nonce)
        return {'conversationId': 1, 'done': False, 'payload': server_first.encode()}

    def cmd_saslcontinue(self, command, db):
        if self.authenticated:
            return {'conversationId': 1, 'done': True, 'payload': b''}
        user, bare, server_first, nonce = self.scram
        client_final = bytes(command['payload']).decode()
        without_proof = client_final[:client_final.rindex(',p=')]
        attributes = _fields(client_final)
        auth_message = ','.join((bare, server_first, without_proof)).encode()
        signature = _hmac(self.server.stored_key, auth_message)
        client_key = bytes(a ^ b for a, b in zip(base64.b64decode(attributes['p']), signature))
        if (user != self.server.user or attributes['r'] != nonce
                or hashlib.sha256(client_key).digest() != self.server.stored_key):
            self.scram = None
            return {'ok': 0.0, 'errmsg': 'Authentication failed.', 'code': 18, 'codeName': 'AuthenticationFailed'}
        self.authenticated = True
        server_signature = base64.b64encode(_hmac(self.server.server_key, auth_message)).decode()
        return {'conversationId': 1, 'done': True, 'payload': ('v=' + server_signature).encode()}

    def cmd_usersinfo(self, command, db):
        return {'users': [{'_id': db.name + '.' + self.server.user, 'user': self.server.user, 'db': db.name,
                           'roles': [{'role': 'readWrite', 'db': db.name}]}]}

    def cmd_ping(self, command, db):
        return {}

    def cmd_buildinfo(self, command, db):
        return {'version': '5.0.0', 'versionArray': [5, 0, 0, 0], 'maxBsonObjectSize': 16777216}

    def cmd_endsessions(self, command, db):
        return {}

    def cmd_killcursors(self, command, db):
        return {'cursorsKilled': [], 'cursorsNotFound': command.get('cursors', []), 'cursorsAlive': [], 'cursorsUnknown': []}

    def cmd_createindexes(self, command, db):
        created = command['createIndexes'] not in db.list_collection_names()
        if created:
            db.create_collection(command['createIndexes'])
        return {'createdCollectionAutomatically': created, 'numIndexesBefore': 1, 'numIndexesAfter': 1}

    def cmd_listcollections(self, command, db):
        wanted = command.get('filter', {}).get('name')
        names = [n for n in sorted(db.list_collection_names()) if wanted is None or n == wanted]
        batch = [{'name': n, 'type': 'collection', 'options': {}, 'info': {'readOnly': False}} for n in names]
        return {'cursor': {'id': Int64(0), 'ns': db.name + '.$cmd.listCollections', 'firstBatch': batch}}

    def cmd_find(self, command, db):
        cursor = db[command['find']].find(command.get('filter', {}), command.get('projection') or None)
        if command.get('sort'):
            cursor = cursor.sort(list(command['sort'].items()))
        cursor = cursor.skip(command.get('skip', 0)).limit(abs(command.get('limit', 0)))
        return {'cursor': {'id': Int64(0), 'ns': db.name + '.' + command['find'], 'firstBatch': list(cursor)}}

    def cmd_insert(self, command, db):
        db[command['insert']].insert_many(command['documents'])
        return {'n': len(command['documents'])}

    def cmd_update(self, command, db):
        collection = db[command['update']]
        matched, modified, upserted = 0, 0, []
        for index, update in enumerate(command['updates']):
            method = collection.update_many if update.get('multi') else collection.update_one
            result = method(update['q'], update['u'], upsert=update.get('upsert', False))
            matched += result.matched_count
            modified += result.modified_count
            if result.upserted_id is not None:
                upserted.append({'index': index, '_id': result.upserted_id})
        reply = {'n': matched + len(upserted), 'nModified': modified}
        if upserted:
            reply['upserted'] = upserted
        return reply

    def cmd_delete(self, command, db):
        collection, count = db[command['delete']], 0
        for delete in command['deletes']:
            method = collection.delete_one if delete.get('limit') == 1 else collection.delete_many
            count += method(delete['q']).deleted_count
        return {'n': count}

    def cmd_drop(self, command, db):
        db.drop_collection(command['drop'])
        return {'ns': db.name + '.' + command['drop'], 'nIndexesWas': 1}


if __name__ == '__main__':
    port, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    Server(port, user, password).serve_forever()
