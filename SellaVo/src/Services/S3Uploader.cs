/*
 * Uploads a local file to one Amazon S3 bucket, with the bucket, region and credentials fixed once
 * in the constructor. The constructor builds a single client that every upload reuses. A missing
 * file is logged and skipped, a non-OK response is only logged, and an exception is logged and
 * rethrown.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using SellaVo.Configuration;
using Serilog;
using System.Net;

namespace SellaVo.Services
{
  internal class S3Uploader
	{
		private readonly AmazonS3Client _client;
		private readonly string _bucket;
		private readonly ILogger _log = Serilog.Log.ForContext<S3Uploader>();

		public S3Uploader(AppOptions options)
		{
			// A blank or whitespace bucket setting falls back to a built-in bucket name.
			_bucket = string.IsNullOrWhiteSpace(options.AwsS3Bucket)
				? "selnevik"
				: options.AwsS3Bucket;

			var region = RegionEndpoint.GetBySystemName(options.AwsRegion ?? "us-east-1");

			// Static keys if provided; otherwise rely on default chain (IAM role, etc.)
			Amazon.Runtime.AWSCredentials? creds = null;
			// Static credentials are used only when both keys are non-blank.
			if (!string.IsNullOrWhiteSpace(options.AwsAccessKey) &&
				!string.IsNullOrWhiteSpace(options.AwsSecretKey))
			{
				creds = new Amazon.Runtime.BasicAWSCredentials(options.AwsAccessKey, options.AwsSecretKey);
			}

			_client = creds is null
				? new AmazonS3Client(region)
				: new AmazonS3Client(creds, region);
		}

		public async Task UploadFileAsync(string localPath, string s3Key, CancellationToken cancellationToken = default)
		{
			if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
			{
				_log.Warning("Upload skipped because file not found: {Path}", localPath);
				return;
			}

			try
			{
				var req = new PutObjectRequest
				{
					BucketName = _bucket,
					Key = s3Key,
					FilePath = localPath,
					AutoCloseStream = true
				};

				var resp = await _client.PutObjectAsync(req, cancellationToken);
				// A status other than 200 is logged as a warning and not raised, so the caller
				// sees a normal completion.
				if (resp.HttpStatusCode == HttpStatusCode.OK)
				{
					_log.Information("Uploaded {Key} to S3 bucket {Bucket}", s3Key, _bucket);
				}
				else
				{
					_log.Warning("S3 upload returned {Status} for {Key}", resp.HttpStatusCode, s3Key);
				}
			}
			catch (Exception ex)
			{
				_log.Warning(ex, "Failed uploading {Path} to S3 key {Key}", localPath, s3Key);
				// The exception is rethrown after logging, so the caller still receives the
				// failure, including cancellation.
				throw;
			}
		}
	}
}
