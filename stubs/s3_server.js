// Stand-in for Amazon S3, for tests and tries: starts @20minutes/s3rver (a fake S3 server from
// npm, installed by `npm install --prefix stubs`) on loopback, with the bucket that App.config's
// bucketName names and s3rver's own key pair S3RVER / S3RVER, which App.config's
// bucketAccessKey and bucketSecretToken hold. The program's AWS SDK reaches it through the
// environment variable AWS_ENDPOINT_URL_S3=http://127.0.0.1:<port>.
//
//     node stubs/s3_server.js [port] [data folder]      (port 4568 by default)
const os = require('os');
const path = require('path');
const S3rver = require('@20minutes/s3rver');

new S3rver({
  address: '127.0.0.1',
  port: Number(process.argv[2] || 4568),
  directory: process.argv[3] || path.join(os.tmpdir(), 'turbine-printer-s3'),
  configureBuckets: [{ name: 'cut-files' }],
  silent: true,
}).run();
