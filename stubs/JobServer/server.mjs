// Stand-in for the job server that commands the service (the request's FTKCUrl). It serves only
// the routes that the service calls, on 127.0.0.1:JOBSERVER_PORT (5100 if unset), from and into
// the folder JOBSERVER_DATA (./jobserver-data if unset):
//   GET  getuploaddetails/{id}  answers {id}.json there, the job's UploadToAwsS3Parms as the tester
//        wrote it; a job with no file yet answers "not ready", and the service asks again.
//   POST uploadprogress/{id}/{state}, activitylogcapture/{id}/{index} and FailInProgressAwsJobs
//        append {"path", "status", "body"} as one line to posts.jsonl there.
//   A job marked cancelled, by a file {id}.cancelled there, gets 409 to its progress posts.
import fs from "node:fs";
import http from "node:http";
import path from "node:path";

const port = Number(process.env.JOBSERVER_PORT ?? 5100);
const dataFolder = path.resolve(process.env.JOBSERVER_DATA ?? "jobserver-data");
fs.mkdirSync(dataFolder, { recursive: true });

http.createServer((request, response) => {
    let body = "";
    request.on("data", chunk => body += chunk);
    request.on("end", () => {
        const [, name, jobId] = request.url.match(
            /\/(getuploaddetails|uploadprogress|activitylogcapture|FailInProgressAwsJobs)(?:\/(\d+))?(?:\/\d+)?$/) ?? [];
        let status = 200;
        let answer = "";
        if (request.method === "GET" && name === "getuploaddetails") {
            const jobFile = path.join(dataFolder, `${jobId}.json`);
            answer = fs.existsSync(jobFile) ? fs.readFileSync(jobFile, "utf8") : '{"IsReadyforLocalServiceProcess": false}';
        } else if (request.method === "POST" && name && name !== "getuploaddetails") {
            if (name === "uploadprogress" && fs.existsSync(path.join(dataFolder, `${jobId}.cancelled`))) {
                status = 409;
            }
            const post = { path: request.url, status, body: body ? JSON.parse(body) : null };
            fs.appendFileSync(path.join(dataFolder, "posts.jsonl"), JSON.stringify(post) + "\n");
        } else {
            status = 404;
        }
        response.writeHead(status, { "Content-Type": "application/json" });
        response.end(answer);
    });
}).listen(port, "127.0.0.1", () => console.log(`Job server stand-in on http://127.0.0.1:${port}/, data in ${dataFolder}`));
