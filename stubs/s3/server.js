// Stand-in for Amazon S3: the fauxqs package's in-memory S3, listening on 127.0.0.1 only
// (its own command line listens on every address). The port is S3_PORT, 4566 if unset.
import { buildApp } from "fauxqs";

const port = Number(process.env.S3_PORT ?? 4566);
await buildApp({ logger: false }).listen({ port, host: "127.0.0.1" });
console.log(`S3 stand-in on http://127.0.0.1:${port}`);
